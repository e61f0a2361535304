/*
 * Exposes a verb named GetConfig, marked with a read-level Nodes security check, that creates
 * GetConfigCommand instances over the configurable object it was given.
 */
using System;
using GARMETEC.Service.Devices.Interfaces;
using GARMETEC.Service.Api;

namespace GARMETEC.Service.Devices
{
    [CheckSecurity("Nodes", AccessLevel.Read)]
    internal class GetConfigVerb : MarshalByRefObject, IVerbExecute
    {
        IConfigurable _config;
        public GetConfigVerb(IConfigurable config)
        {
            _config = config;
        }

        #region IVerbExecute Members

        public string Name
        {
            get
            {
                return "GetConfig";
            }
        }

        /// <summary>
        /// Each call returns a new command over the same object.
        /// </summary>
        public ICommandExecute CreateCommand()
        {
            return new GetConfigCommand(_config);
        }

        #endregion
    }
}
