using System;

namespace GARMETEC.Service.Api
{
	//-------------------------------------------------------------------------
	public interface IEvent
	{
		/// <summary>
		/// The id the event goes out under when it is published without one, e.g. "Network".
		/// </summary>
		string DefaultEventID { get; }

		/// <summary>
		/// Whether a subscription made for this publisher receives the event.
		/// </summary>
		bool IsPublishedBy(IPublisher publisher);
	}

	//-------------------------------------------------------------------------
	public interface ISubscriber
	{
		void EventFired(IEvent evt);
	}

	//-------------------------------------------------------------------------
	public interface IBatchSubscriber
	{
	}

	//-------------------------------------------------------------------------
	public delegate void EventDelegate(IEvent e);

	//-------------------------------------------------------------------------
	public interface IEventPublisher
	{
		void Publish(IEvent evt);

		void Publish(IEvent evt, Guid sessionID);

		void Publish(string eventID, IEvent evt);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Delegate subscriptions by event type or event id, optionally for one publisher.
	/// </summary>
	public interface IEventManager
	{
		void Subscribe(EventDelegate handler, Type eventType);

		void Unsubscribe(EventDelegate handler, Type eventType);

		void Subscribe(EventDelegate handler, Type eventType, IPublisher publisher);

		void Unsubscribe(EventDelegate handler, Type eventType, IPublisher publisher);

		void Subscribe(EventDelegate handler, string eventID);

		void Unsubscribe(EventDelegate handler, string eventID);

		void Subscribe(EventDelegate handler, string eventID, IPublisher publisher);

		void Unsubscribe(EventDelegate handler, string eventID, IPublisher publisher);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Subscriber subscriptions by event id.
	/// </summary>
	public interface IEventPostmaster
	{
		void Subscribe(string eventID, ISubscriber subscriber);

		void Unsubscribe(string eventID, ISubscriber subscriber);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Base of the events: an event id and the publisher it is published for.
	/// </summary>
	[Serializable]
	public abstract class EventBase : IEvent
	{
		readonly string _eventID;
		[NonSerialized]
		readonly IPublisher _source;

		protected EventBase(string eventID, IPublisher source)
		{
			_eventID = eventID;
			_source = source;
		}

		public string DefaultEventID
		{
			get { return _eventID; }
		}

		public IPublisher Source
		{
			get { return _source; }
		}

		public virtual bool IsPublishedBy(IPublisher publisher)
		{
			return publisher == _source;
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// An error, warning or information message for the logs, with its details.
	/// </summary>
	public class ErrorOrWarningEvent : EventBase
	{
		readonly ICmdMsg _message;
		readonly ICmdMsg[] _details;
		readonly string _sourceName;

		public ErrorOrWarningEvent(IResourceManager rm, ICmdMsg message, string sourceKey, IPublisher publisher)
			: this(rm, message, null, sourceKey, new object[0], publisher)
		{
		}

		public ErrorOrWarningEvent(IResourceManager rm, ICmdMsg message, ICmdMsg[] details, string sourceKey, IPublisher publisher)
			: this(rm, message, details, sourceKey, new object[0], publisher)
		{
		}

		public ErrorOrWarningEvent(IResourceManager rm, ICmdMsg message, ICmdMsg[] details, string sourceKey, object[] sourceArgs, IPublisher publisher)
			: base("ErrorOrWarning", publisher)
		{
			_message = message;
			_details = details ?? new ICmdMsg[0];
			_sourceName = CmdMsg.Format(rm, sourceKey, sourceArgs);
		}

		public ICmdMsg Message { get { return _message; } }

		public ICmdMsg[] Details { get { return _details; } }

		/// <summary>The localised name of what raised the message.</summary>
		public string SourceName { get { return _sourceName; } }
	}

	//-------------------------------------------------------------------------
	public class LicenseEvent : EventBase
	{
		public enum Type
		{
			Notification,
			Changed
		}

		readonly Type _type;

		public LicenseEvent(Type type, IPublisher publisher)
			: base("License", publisher)
		{
			_type = type;
		}

		public Type EventType { get { return _type; } }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Published when somebody subscribes to or unsubscribes from an event id.
	/// </summary>
	public class SubscriptionEvent : EventBase
	{
		public enum SubscriptionState
		{
			Subscribe,
			Unsubscribe
		}

		readonly string _subscribedID;
		readonly SubscriptionState _state;

		public SubscriptionEvent(string subscribedEventID, SubscriptionState state, IPublisher publisher)
			: base("Subscription", publisher)
		{
			_subscribedID = subscribedEventID;
			_state = state;
		}

		/// <summary>The event id the subscription is for.</summary>
		public string EventID { get { return _subscribedID; } }

		public SubscriptionState State { get { return _state; } }
	}

	//-------------------------------------------------------------------------
	public class NodeConfigChangedEvent : EventBase
	{
		public NodeConfigChangedEvent(IPublisher node)
			: base("NodeConfig", node)
		{
		}
	}
}
