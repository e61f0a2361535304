/*
 * Starts a PrinterHost process on demand and hands out a remoting proxy to a named service inside
 * it. Under one lock, GetDriver creates a host whenever no client exists. CreateDriverProcess
 * launches the host with a fresh Guid and waits for it to signal that it is ready, then
 * ConnectToDriverProcess builds the proxy from that Guid and the service name. The host's exit, or
 * Close, clears the pair, so the next GetDriver starts a new host. TryGetDriver returns the
 * current pair without starting anything.
 */
using System;
using System.Diagnostics;
using log4net;
using System.Runtime.Remoting;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;
using System.Reflection;

namespace OopDriver
{
    public class ProcessManager<T> where T : class
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(ProcessManager<T>));

        /// <summary>
        /// Two minutes, in milliseconds.
        /// </summary>
        private const int PROCESS_START_TIMEOUT = 120000;

        /// <summary>
        /// These are static, so every ProcessManager with the same T shares them, and each
        /// constructor overwrites them.
        /// </summary>
        private static string _serviceName;
        private static Type _serviceType;

        private Process _process;
        private T _client;
        private Object _driverLock = new Object();

        public ProcessManager(string serviceName, Type serviceType)
        {
            _serviceName = serviceName;
            _serviceType = serviceType;
        }

        public void Close()
        {
            lock (_driverLock)
            {
                _client = null;
                // The host process is not stopped here; when it later exits, ProcessExited is
                // still raised.
                _process = null;
            }
        }


        public ProcessAndClient<T> GetDriver()
        {
            lock(_driverLock)
            {
                if (_client == null)
                {
                    Guid id;
                    try
                    {
                        // If the wait times out, _process is already set but _client stays null,
                        // so the next call starts another host.
                        id = CreateDriverProcess();
                        _client = ConnectToDriverProcess(id);
                    }
                    catch (Exception e)
                    {
                        _log.Error("Error creating driver process", e);
                        throw;
                    }
                    // Raised while the lock is held, so handlers run before any other thread can
                    // get this driver.
                    OnConnected(EventArgs.Empty);
                }
                return new ProcessAndClient<T>(_process, _client);
            }
        }

        public bool TryGetDriver(out ProcessAndClient<T> pac)
        {
            lock (_driverLock)
            {
                if (_client == null || _process == null)
                {
                    pac = null;
                    return false;
                }
                else
                {
                    pac = new ProcessAndClient<T>(_process, _client);
                    return true;
                }
            }
        }

		public event EventHandler<ProcessExitEventArgs> ProcessExited;

		public event EventHandler Connected;

		private T ConnectToDriverProcess(Guid id)
		{
			string name = String.Format("ipc://colos-driver-{0}/{1}", id, _serviceName);
			T driver = (T)Activator.GetObject(_serviceType, name);

			return driver;
		}
 
        private Guid CreateDriverProcess()
	    {
            Guid id = Guid.NewGuid();

            bool created;
            
			EventWaitHandleSecurity ews = new EventWaitHandleSecurity();
			SecurityIdentifier si = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
			IdentityReference ir = si.Translate(typeof(NTAccount));

			ews.SetAccessRule(new EventWaitHandleAccessRule(ir,
								EventWaitHandleRights.FullControl,
								AccessControlType.Allow));
            // A manual-reset event stays set once signalled, and this one exists before the host
            // starts, so a signal sent before the wait below is not lost.
            using (EventWaitHandle eh = new EventWaitHandle(false, EventResetMode.ManualReset, id.ToString(),out created, ews))
            {
                // Mono shares no named event between processes: there the host gets none, and its
                // first line of output says that it listens.
                bool mono = Type.GetType("Mono.Runtime") != null;
                // For example, with this process's id 1200 and Guid g, Windows gets "1200 g g" and
                // Mono gets "1200 g".
                String parms = String.Format(mono ? "{0} {1}" : "{0} {1} {2}", Process.GetCurrentProcess().Id, id, id);
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = Path.Combine(ExecutingAssemblyDirectory,"PrinterHost.exe");
                psi.Arguments = parms;
                psi.ErrorDialog = false;
                // Reading the ready line on Mono needs redirected output, which in turn needs
                // UseShellExecute off.
                psi.UseShellExecute = !mono;
                psi.RedirectStandardOutput = mono;
                psi.WorkingDirectory = ExecutingAssemblyDirectory;
                Process p = Process.Start(psi);
                _process = p;
                p.EnableRaisingEvents=true;
                p.Exited += new EventHandler(process_Exited);

                // Reports here an exit that happened before the handler was attached.
                if (p.HasExited)
                {
                    process_Exited(_process, EventArgs.Empty);
                }
                
                // A host that exits before it signals ends the wait at once: on Mono its output ends
                // without a line, elsewhere its process handle is signalled.
                Task<string> started = mono ? p.StandardOutput.ReadLineAsync() : null;
                // WaitAny returns 0 only if the event is set first. A return of 1 means the host
                // exited, and WaitTimeout means two minutes passed. The wrapper does not own
                // p.Handle, so it never closes it.
                bool signalled = mono ? started.Wait(PROCESS_START_TIMEOUT) && started.Result != null
                    : WaitHandle.WaitAny(new WaitHandle[] { eh, new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(p.Handle, false) } }, PROCESS_START_TIMEOUT) == 0;
                if (!signalled)
                {
                    _log.Error("Timeout starting PrinterHost process");
                    throw new RemotingException("The PrinterHost process did not start.");
                }
            }
            return id;
	    }

        private void process_Exited(object sender, EventArgs e)
        {
            ProcessExitEventArgs ea = new ProcessExitEventArgs(sender as Process);
            lock (_driverLock)
            {
                // Only the current host's exit clears it: a host left behind by Close may exit
                // after a new one has started.
                if (sender == _process)
                {
                    _process = null;
                    _client = null;
                }
            }
            // Raised outside the lock on every exit, whether of the current host or an older one.
            OnProcessExited(ea);
        }

	    protected virtual void OnProcessExited(ProcessExitEventArgs e)
        {
            if (ProcessExited!=null)
            {
                ProcessExited(this, e);
            }
        }

        protected virtual void OnConnected(EventArgs e)
        {
            if (Connected!=null)
            {
                Connected(this, e);
            }
        }


        private static string ExecutingAssemblyDirectory
        {
            get
            {
                // GetEntryAssembly is null when the process started from unmanaged code; the
                // AppDomain base directory is used instead.
                Assembly entry = Assembly.GetEntryAssembly();
                if (entry != null)
                {
                    return Path.GetDirectoryName(entry.Location);
                }

                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }
     }
}
