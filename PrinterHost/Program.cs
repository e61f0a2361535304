/*
 * Hosts driver objects in a child process over a named IPC channel and exits when the parent
 * process does. Main checks the arguments, loads the plug-ins through TypeProvider, registers an
 * IPC channel named from the pipe id and two singleton well-known services, then may set a named
 * event so the parent knows the host is ready. With parent id -1 the process lives until a message
 * box is closed; otherwise a message loop runs, and its first Idle event starts MemoryHelper and
 * watches the parent, whose exit ends the loop. Unhandled exceptions are logged as fatal.
 */
using System;
using System.Diagnostics;
using System.Runtime.Remoting;
using log4net;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;
using System.Windows.Forms;
using System.Threading;
using System.Collections;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Serialization.Formatters;
using GARMETEC.PlugIns;
using GARMETEC.Service.Api.Utilities;

namespace PrinterHost
{
    /// <summary>
    /// Class to host remote Printer Objects.
    /// Command line has the parent process id, the pipe id and an optional started event name.
    /// Format:
    ///
    /// PrinterHost {ParentPid} {PipeId} [StartedEventName]
    /// </summary>
    class Program
    {
        /// <summary>
        /// Set by the TryParse in Main and read again by OnApplicationIdle; -1 means no parent is
        /// watched.
        /// </summary>
        private static int _parentPid = 0;
        private static readonly ILog _log = LogManager.GetLogger(typeof(Program));
        private const string DRIVER_OBJECT_NAME = "DriverWebService";
        private const string ENUM_OBJECT_NAME = "DriverEnum";

        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            if ((args.Length != 2 && args.Length != 3) ||
                 !Int32.TryParse(args[0], out _parentPid))
            {
                MessageBox.Show("Usage:\r\n\tPrinterHost <parent-pid> <pipeId> [started-event-name]\r\n\r\nparent-pid may be -1 to ignore");
                return;
            }

            // performs initial load of plugins
            TypeProvider tp = TypeProvider.Instance;

            // Register the port named for use.
            string comm = string.Format("colos-driver-{0}", args[1]);
            IpcChannel channel = CreateChannel(comm);
            ChannelServices.RegisterChannel(channel, false);

            // In Singleton mode every client shares one DriverHostService instance, made on the
            // first call.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(DriverHostService),
                                                               DRIVER_OBJECT_NAME,
                                                               WellKnownObjectMode.Singleton);

            RemotingConfiguration.RegisterWellKnownServiceType(typeof (DriverEnum),
                                                               ENUM_OBJECT_NAME,
                                                               WellKnownObjectMode.Singleton);


            Console.WriteLine("Listening on IpcChannel:\r\n\t" + comm);
            Console.WriteLine("Object name: DriverWebService");

            // The event is set only after both services are registered, so a parent that waits on
            // it can connect at once.
            if (args.Length >= 3)
            {
                string startedEvent = args[2];
                SignalLoaded(startedEvent);
            }

            if (_parentPid == -1)
            {
                MessageBox.Show("Click OK to close process","CoLOS Printer Host");
            }
            else
            {
                // The parent is watched only once the loop runs, so that Application.Exit, called
                // from WaitForExit or p_Exited, ends a loop that is already running.
                Application.Idle += new EventHandler(OnApplicationIdle);
                Application.Run();
                Thread.Sleep(1000);
            }

        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                _log.Fatal(@"Unhandled exception in printerhost", ex);
            }
            else
            {
                _log.Fatal(@"Unhandled exception in printerhost, no exception can be determined");
            }
        }

        static void SignalLoaded(string startedEvent)
        {
            // OpenExisting throws when no event of that name exists, and that exception leaves
            // Main; the Modify right is enough to call Set.
            using (EventWaitHandle eventHandle = EventWaitHandle.OpenExisting(startedEvent, EventWaitHandleRights.Modify))
            {
                // trigger event
                eventHandle.Set();
            }
        }

        static void OnApplicationIdle(object sender, EventArgs e)
        {
            // Idle fires each time the message queue empties; removing the handler makes this
            // setup run once, and the new delegate matches the one added because it has the same
            // target and method.
            Application.Idle -= new EventHandler(OnApplicationIdle);
            MemoryHelper.Start();
            WaitForExit(_parentPid);
        }

        private static IpcChannel CreateChannel(string portName)
        {
            // Create the clientProvider.
            BinaryClientFormatterSinkProvider clientProvider =
                 new BinaryClientFormatterSinkProvider();

            // Create the serverProvider and set the TypeFilterLevel.
            BinaryServerFormatterSinkProvider serverProvider =
                  new BinaryServerFormatterSinkProvider();
            // Full lets callers pass any serializable type as an argument, such as object
            // references and delegates.
            serverProvider.TypeFilterLevel = TypeFilterLevel.Full;

            // assign a port name so you can have multiple instances
            // open listening on different channels
            Hashtable properties = new Hashtable();
            // The channel name must differ from every other registered channel; portName is the
            // pipe name clients use in the URL.
            properties["name"] = "ipc";
            properties["portName"] = portName;

            // Mono has neither WindowsIdentity.User nor the constructor that takes a security
            // descriptor.
            if (Type.GetType("Mono.Runtime") != null)
                return new IpcChannel(properties, clientProvider, serverProvider);
            return CreateChannel(properties, clientProvider, serverProvider);
        }

        private static IpcChannel CreateChannel(Hashtable properties, IClientChannelSinkProvider clientProvider,
            IServerChannelSinkProvider serverProvider)
        {
            // Only the account this process runs under may connect to the pipe.
            SecurityIdentifier currentUser = WindowsIdentity.GetCurrent().User;
            // Not a container or directory-object ACL, room for one entry; the access mask -1
            // below sets every access bit.
            DiscretionaryAcl dacl = new DiscretionaryAcl(false, false, 1);
            dacl.AddAccess(AccessControlType.Allow, currentUser, -1,
                InheritanceFlags.None, PropagationFlags.None);
            // Owner, group and system ACL are left null; DiscretionaryAclPresent makes the pipe
            // use the ACL built above.
            CommonSecurityDescriptor securityDescriptor = new CommonSecurityDescriptor(false, false,
                ControlFlags.GroupDefaulted | ControlFlags.OwnerDefaulted | ControlFlags.DiscretionaryAclPresent,
                null, null, null, dacl);

            // Create the channel with our specified name, using the  
            // provider chain created above.
            IpcChannel chnl = new IpcChannel(properties, clientProvider,
                serverProvider, securityDescriptor);
            return chnl;
        }

        #region WaitForExit Code
        static void WaitForExit(int parentPid)
        {
            try
            {
                // Throws ArgumentException when no process has that id, for instance when the
                // parent exited before the watch began; the host then exits.
                Process parent = Process.GetProcessById(parentPid);
                // Exited is raised only while EnableRaisingEvents is true.
                parent.EnableRaisingEvents = true;
                parent.Exited += p_Exited;
            }
            catch (ArgumentException ae) // working prcess cannot be accessed
            {
                _log.Error(@"WaitForExit() - Argument Exception, exiting", ae);
                Application.Exit();
            }
            catch (Exception e)
            {
                // Other failures are only logged, and the host keeps running without a watch on
                // its parent.
                _log.Error("WaitForExit() Other exception ", e);
            }
        }

        static void p_Exited(object sender, EventArgs e)
        {
            _log.Info("p_Exited - signalling exit");
            Application.Exit();
        }

        #endregion
    }
}
