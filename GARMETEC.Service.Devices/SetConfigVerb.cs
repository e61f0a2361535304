/*
 * Exposes a verb named SetConfig, marked with a write-level Nodes security check. Its commands are
 * SetConfigCommand instances built from the configurable object, the publishing node and the event
 * publisher it was given.
 */
using System;
using GARMETEC.Service.Devices.Interfaces;
using GARMETEC.Service.Api;

namespace GARMETEC.Service.Devices
{
    [CheckSecurity("Nodes", AccessLevel.Write)]
    internal class SetConfigVerb : MarshalByRefObject, IVerbExecute
    {
        readonly IConfigurable _config;
        readonly IPublisher _node;
        readonly IEventPublisher _publisher;
        public SetConfigVerb(IConfigurable config, IPublisher node, IEventPublisher publisher)  
        {
            _config = config;
            _node = node;
            _publisher = publisher;
        }

        #region IVerbExecute Members

        public string Name
        {
            get
            {
                return "SetConfig";
            }
        }

        /// <summary>
        /// Each call returns a new command that shares the same three references.
        /// </summary>
        public ICommandExecute CreateCommand()
        {
            return new SetConfigCommand(_config,_node, _publisher);
        }

        #endregion
    }
}
