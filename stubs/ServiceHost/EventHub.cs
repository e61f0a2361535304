// Stand-in for the service program's event manager (the maker's, not to be had): subscriptions by
// event type or id, optionally for one publisher, dispatched in publishing order on one thread.
using System;
using System.Collections.Generic;
using System.Threading;
using GARMETEC.Service.Api;

namespace ServiceHost
{
	class EventHub : IEventManager, IEventPublisher, IEventPostmaster
	{
		class Subscription
		{
			public EventDelegate Handler;
			public ISubscriber Subscriber;
			public Type Type;
			public string ID;
			public IPublisher Publisher;

			public bool Matches(IEvent evt, string id)
			{
				bool kind = Type != null ? Type.IsInstanceOfType(evt) : ID == id;
				return kind && (Publisher == null || evt.IsPublishedBy(Publisher));
			}

			public bool Same(Subscription other)
			{
				return Equals(Handler, other.Handler) && Subscriber == other.Subscriber && Type == other.Type
					&& ID == other.ID && Publisher == other.Publisher;
			}
		}

		readonly List<Subscription> _subscriptions = new List<Subscription>();
		readonly Queue<KeyValuePair<string, IEvent>> _queue = new Queue<KeyValuePair<string, IEvent>>();
		readonly Thread _thread;
		int _busy;

		public EventHub()
		{
			_thread = new Thread(Dispatch) { IsBackground = true, Name = "Event dispatch" };
			_thread.Start();
		}

		/// <summary>Waits until every event published so far has been delivered.</summary>
		public void Flush()
		{
			lock (_queue)
				while (_queue.Count > 0 || _busy > 0)
					Monitor.Wait(_queue);
		}

		#region IEventPublisher

		public void Publish(IEvent evt)
		{
			Publish(evt.DefaultEventID, evt);
		}

		public void Publish(IEvent evt, Guid sessionID)
		{
			Publish(evt.DefaultEventID, evt);
		}

		public void Publish(string eventID, IEvent evt)
		{
			lock (_queue)
			{
				_queue.Enqueue(new KeyValuePair<string, IEvent>(eventID, evt));
				Monitor.PulseAll(_queue);
			}
		}

		#endregion

		#region IEventManager and IEventPostmaster

		public void Subscribe(EventDelegate handler, Type eventType)
		{
			Add(new Subscription { Handler = handler, Type = eventType });
		}

		public void Unsubscribe(EventDelegate handler, Type eventType)
		{
			Remove(new Subscription { Handler = handler, Type = eventType });
		}

		public void Subscribe(EventDelegate handler, Type eventType, IPublisher publisher)
		{
			Add(new Subscription { Handler = handler, Type = eventType, Publisher = publisher });
		}

		public void Unsubscribe(EventDelegate handler, Type eventType, IPublisher publisher)
		{
			Remove(new Subscription { Handler = handler, Type = eventType, Publisher = publisher });
		}

		public void Subscribe(EventDelegate handler, string eventID)
		{
			Add(new Subscription { Handler = handler, ID = eventID });
		}

		public void Unsubscribe(EventDelegate handler, string eventID)
		{
			Remove(new Subscription { Handler = handler, ID = eventID });
		}

		public void Subscribe(EventDelegate handler, string eventID, IPublisher publisher)
		{
			Add(new Subscription { Handler = handler, ID = eventID, Publisher = publisher });
		}

		public void Unsubscribe(EventDelegate handler, string eventID, IPublisher publisher)
		{
			Remove(new Subscription { Handler = handler, ID = eventID, Publisher = publisher });
		}

		public void Subscribe(string eventID, ISubscriber subscriber)
		{
			Add(new Subscription { Subscriber = subscriber, ID = eventID });
		}

		public void Unsubscribe(string eventID, ISubscriber subscriber)
		{
			Remove(new Subscription { Subscriber = subscriber, ID = eventID });
		}

		#endregion

		void Add(Subscription subscription)
		{
			lock (_subscriptions)
				_subscriptions.Add(subscription);
		}

		void Remove(Subscription subscription)
		{
			lock (_subscriptions)
			{
				int index = _subscriptions.FindIndex(subscription.Same);
				if (index >= 0)
					_subscriptions.RemoveAt(index);
			}
		}

		void Dispatch()
		{
			while (true)
			{
				KeyValuePair<string, IEvent> next;
				lock (_queue)
				{
					while (_queue.Count == 0)
						Monitor.Wait(_queue);
					next = _queue.Dequeue();
					_busy++;
				}
				List<Subscription> targets;
				lock (_subscriptions)
					targets = _subscriptions.FindAll(delegate(Subscription s) { return s.Matches(next.Value, next.Key); });
				foreach (Subscription target in targets)
				{
					try
					{
						if (target.Handler != null)
							target.Handler(next.Value);
						else
							target.Subscriber.EventFired(next.Value);
					}
					catch (Exception e)
					{
						Console.Error.WriteLine("Event handler failed: " + e.Message);
					}
				}
				lock (_queue)
				{
					_busy--;
					Monitor.PulseAll(_queue);
				}
			}
		}
	}
}
