/*
 * Pairs a host process with its remote client, as one snapshot taken under the manager's lock.
 */
using System.Diagnostics;

namespace OopDriver
{
    public class ProcessAndClient<T> where T : class
    {
        public readonly Process Process;
        public readonly T Client;

        public ProcessAndClient(Process process, T client)
        {
            Process = process;
            Client = client;
        }
    }
}
