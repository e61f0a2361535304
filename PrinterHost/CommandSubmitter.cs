/*
 * Turns the event-based command interface into a blocking call, and forwards progress events to a
 * result handler. AttachProgress is meant to be called before Submit so that progress raised
 * during Perform reaches the handler. Submit blocks the calling thread until the command raises
 * Complete, then returns that event's arguments.
 */
using System;

using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Devices.Interfaces;

using log4net;


namespace PrinterHost
{
    static class CommandSubmitter
    {
        public static void AttachProgress(ICommandExecute cex, IDriverResultHandler callback, Object stateObject)
        {
            // Commands that do not implement ICommandProgress simply report no progress. This is
            // not treated as an error.
            ICommandProgress progress = cex as ICommandProgress;

            if (progress == null)
            {
                return;
            }

            EventHandler<CommandProgressEventArgs> progressHandler = delegate(object sender, CommandProgressEventArgs args)
            {
                // Passes along the caller's stateObject unchanged, so the handler can match the
                // progress report to its own request.
                callback.Progress(args.PercentComplete, (string)args.Message, stateObject);
            };

            progress.Progress += progressHandler;
        }

        public static CommandCompleteEventArgs Submit(ICommandExecute cex)
        {
            if (cex == null)
            {
                throw new ArgumentNullException("cex", "Command must not be null");
            }

            CommandCompleteEventArgs result = null;

            using (System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false))
            {
                System.EventHandler<GARMETEC.Service.Devices.Interfaces.CommandCompleteEventArgs> completeHandler = delegate(object cmd, CommandCompleteEventArgs cce)
                {
                    result = cce;
                    mre.Set();
                };

                // The handler is subscribed before Perform. This way a command that completes
                // synchronously inside Perform still sets the event and stores the result.
                cex.Complete += completeHandler;
                cex.Perform();
                // Waits with no timeout. The call returns only once some thread raises Complete on
                // this command.
                mre.WaitOne();
            }

            return result;
        }
    }
}
