/*
 * A command that carries one machine-specific job. Job stays null until it is set, and Perform
 * passes this object to the handler, which reads Job from it.
 */
using GARMETEC.Service.Api.Devices.Commands;
using GARMETEC.Service.Api.Data;

namespace OopDriver
{
    public class DownloadJobCommandArgs : NoArgCommand, IDownloadJobCommand
    {
        private IMachineSpecificJob _job;

        public DownloadJobCommandArgs(CommandHandler handler)
            : base(handler)
        {
            
        }

        #region IDownloadJobCommand Members

        public IMachineSpecificJob Job
        {
            get { return _job; }
            set { _job = value; }
        }

        #endregion
    }
}
