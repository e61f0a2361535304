/*
 * Carries the exited host process; it is null when the sender was not a Process.
 */
using System;
using System.Diagnostics;

namespace OopDriver
{
    [Serializable]
    public class ProcessExitEventArgs : EventArgs
    {
        public readonly Process Process;

        public ProcessExitEventArgs(Process p)
        {
            Process = p;
        }
    }
}
