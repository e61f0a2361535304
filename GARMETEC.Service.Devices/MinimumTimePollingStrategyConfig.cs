/*
 * Supplies polling timing values read from the SystemProperties service and falls back to built-in
 * defaults. For the default minimum, the reduction factor and the wait time, a missing or wrongly
 * typed property is overwritten with the default when read. It subscribes to
 * SystemPropertyChangedEvent on construction and raises Changed when a relevant property changes;
 * Dispose removes that subscription.
 */
using System;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices;

namespace GARMETEC.Service.Devices
{
    class MinimumTimePollingStrategyConfig : IMinimumTimePollingStrategyConfig, IDisposable
    {
        /// <summary>
        /// Per-node key prefix; GetMinPollTime appends the node's ID.
        /// </summary>
        const string NODE_POLLING_MINIMUM_KEY = "MinPollTime-";
        const string DEFAULT_POLLING_MINIMUM_KEY = "DefaultMinimumPollTime";
        const string ABSENT_POLL_REDUCTION_FACTOR_KEY = "AbsentPollReductionFactor";
        const string TIME_TO_WAIT_KEY = "TimeToWaitBetweenPolls";


        const int DEFAULT_POLLING_MINIMUM_VALUE = 250;
        const float DEFAULT_ABSENT_POLL_REDUCTION_FACTOR = 3;
        const int DEFAULT_TIME_TO_WAIT = 50;

        private EventHandler _changed;

        private IEventManager _eventManager;
        /// <summary>
        /// A null _properties makes every value its default, and nothing is written back.
        /// </summary>
        ISystemProperties _properties;

        public MinimumTimePollingStrategyConfig(IServiceProvider svcs)
        {
            ISystemServiceContainer container = (ISystemServiceContainer)svcs.GetService(typeof(ISystemServiceContainer));
            _properties = (ISystemProperties)container.GetService("SystemProperties");
            _eventManager = (IEventManager)svcs.GetService(typeof(IEventManager));

            if (_eventManager != null)
                _eventManager.Subscribe(new EventDelegate(OnSystemPropertyChanged), typeof(SystemPropertyChangedEvent));
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (_eventManager != null)
            {
                // A fresh delegate over the same method equals the one subscribed; _eventManager
                // is set to null so a second Dispose does nothing.
                _eventManager.Unsubscribe(new EventDelegate(OnSystemPropertyChanged), typeof(SystemPropertyChangedEvent));
                _eventManager = null;
            }
        }

        #endregion

        #region IMinimumTimePollingStrategyConfig

        /// <summary>
        /// An int stored under the node's key overrides the default; otherwise the default is used.
        /// The per-node property is never written back, but reading the default may store it.
        /// </summary>
        public int GetMinPollTime(IID target)
        {
            int minPollTime = DefaultMinPollTime;

            if (_properties != null)
            {
                string name = NODE_POLLING_MINIMUM_KEY + target.ID;
                object val = _properties[name];

                if (typeof(int).IsInstanceOfType(val))
                {
                    minPollTime = (int)val;
                }
            }

            return minPollTime;
        }

        /// <summary>
        /// The stored value must be a boxed float. Example: an int 2 or a double 2.0 fails the type
        /// test, is replaced by 3, and 3 is returned.
        /// </summary>
        public float AbsentPollReductionFactor
        {
            get
            {
                if (_properties != null)
                {
                    object val = _properties[ABSENT_POLL_REDUCTION_FACTOR_KEY];

                    if (typeof(float).IsInstanceOfType(val))
                    {
                        return (float)val;
                    }
                    else
                    {
                        _properties[ABSENT_POLL_REDUCTION_FACTOR_KEY] = DEFAULT_ABSENT_POLL_REDUCTION_FACTOR;
                    }
                }

                return DEFAULT_ABSENT_POLL_REDUCTION_FACTOR;
            }
        }
        /// <summary>
        /// Follows the same read-or-reset rule as the other properties, for an int value.
        /// </summary>
        public int TimeToWait
        {
            get
            {
                if (_properties != null)
                {
                    object val = _properties[TIME_TO_WAIT_KEY];

                    if (typeof(int).IsInstanceOfType(val))
                    {
                        return (int)val;
                    }
                    else
                    {
                        _properties[TIME_TO_WAIT_KEY] = DEFAULT_TIME_TO_WAIT;
                    }
                }

                return DEFAULT_TIME_TO_WAIT;
            }
        }

        /// <summary>
        /// Handlers are kept in _changed and invoked through OnChanged.
        /// </summary>
        public event EventHandler Changed
        {
            add { _changed += value; }
            remove { _changed -= value; }
        }

        #endregion

        private int DefaultMinPollTime
        {
            get
            {
                if (_properties != null)
                {
                    object val = _properties[DEFAULT_POLLING_MINIMUM_KEY];

                    if (typeof(int).IsInstanceOfType(val))
                    {
                        return (int)val;
                    }
                    else
                    {
                        _properties[DEFAULT_POLLING_MINIMUM_KEY] = DEFAULT_POLLING_MINIMUM_VALUE;
                    }
                }

                return DEFAULT_POLLING_MINIMUM_VALUE;
            }
        }




        /// <summary>
        /// Passes the sender and args straight to the Changed handlers, if there are any.
        /// </summary>
        protected virtual void OnChanged(Object sender, EventArgs e)
        {
            if (_changed != null)
                _changed(sender, e);
        }

        /// <summary>
        /// Changes to DefaultMinimumPollTime, any MinPollTime- key or AbsentPollReductionFactor
        /// raise Changed once per event, however many properties match; TimeToWaitBetweenPolls is
        /// not among them.
        /// </summary>
        private void OnSystemPropertyChanged(IEvent e)
        {
            SystemPropertyChangedEvent sysPropEvent = e as SystemPropertyChangedEvent;
            if (sysPropEvent == null)
                return;

            bool propertyChanged = false;
            foreach (ChangedProperty prop in sysPropEvent.Properties)
            {
                if (prop.Name == DEFAULT_POLLING_MINIMUM_KEY ||
                    prop.Name.StartsWith(NODE_POLLING_MINIMUM_KEY) ||
                    prop.Name == ABSENT_POLL_REDUCTION_FACTOR_KEY)
                {
                    propertyChanged = true;
                }
            }

            if (propertyChanged == true)
            {
                OnChanged(this, EventArgs.Empty);
            }
        }
    }
}
