/*
 * Acts as a device driver whose real work runs in a separate host process, reached through a
 * process manager and .NET Remoting. Init sends the node's URI and system properties to the host,
 * then keeps the returned token and verb names; CreateVerbs exposes only those verbs, so Init must
 * come first. Each verb sends a snapshot of configuration, property bag and system properties with
 * a registered callback. The host's reply arrives as change lists, which are applied back to the
 * plug-in configuration, the property bag and the system properties. A remoting failure closes the
 * host, marks the device disconnected and fails the command. When the host reconnects after a
 * restart, the driver initializes again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Contexts;
using GARMETEC.NGC.Interfaces.Utilities;
using GARMETEC.NGW.Imagedatamodel;
using GARMETEC.NGW.Imagedatamodel.Version1;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Devices.Commands;
using GARMETEC.Service.Core.Interfaces;
using GARMETEC.Service.Devices.Interfaces;
using log4net;


namespace OopDriver
{
    public class OopDriver : IDeviceDriver, IVerbFactory, IDisposable, IThreadSafe
    {
        /// <summary>
        /// Owns the host process and its remoting client; every call to the driver goes through it.
        /// </summary>
        private ProcessManager<PrinterHost.IDriverHostService> _pm = new ProcessManager<PrinterHost.IDriverHostService>("DriverWebService", typeof(PrinterHost.DriverHostService));
        /// <summary>
        /// Identifies this driver inside the host. It stays null until the first DoInit, which
        /// prevents re-initializing on a connection made before Init and skips the host-side
        /// dispose.
        /// </summary>
        string _driverToken;
        IConnection _connection;
        string _uri;
        IPropertyBagUpdate _propertyBag;
        INodeCallback _callback;
        /// <summary>
        /// Filled by DoInit, so CreateVerbs must not run before Init.
        /// </summary>
        string[] _verbs;
        private bool _disposed = false;

        public bool ThreadSafe => true;

        /// <summary>
        /// Only subscribes to host events; nothing contacts the host until Init.
        /// </summary>
        public OopDriver(string uri)
        {
            _uri = uri;
            _pm.ProcessExited += _pm_ProcessExited;
            _pm.Connected += _pm_Connected;
        }
        public void Dispose()
        {
            // This is set first so that a host exit during shutdown is not reported as abnormal
            // (see _pm_ProcessExited).
            _disposed = true;
            ProcessAndClient<PrinterHost.IDriverHostService> host;
            // The host-side driver is released only when a token exists and the process manager
            // yields a host.
            if (_driverToken != null && _pm.TryGetDriver(out host))
                host.Client.Dispose(_driverToken);
        }

        /// <summary>
        /// The property bag and callback are stored first because DoInit reads system properties
        /// through the callback and writes results into the bag.
        /// </summary>
        public void Init(IPropertyBagUpdate propertyBag, INodeCallback callback)
        {
            _propertyBag = propertyBag;
            _callback = callback;
            DoInit();
        }

        public IConnection Connection { get => _connection; set => _connection = value; }

        /// <summary>
        /// Adds one verb for each name the host reported; for example, a host reporting Poll and
        /// SelectJob gives two verbs. The two download verbs declare their argument types.
        /// </summary>
        public IVerbExecute[] CreateVerbs()
        {
            var list = new List<IVerbExecute>();
            if (_verbs.Contains("Poll"))
                list.Add(new VerbExecute("Poll", OnPoll));
            if (_verbs.Contains("SelectJob"))
                list.Add(new VerbExecute("SelectJob", OnDownloadJob, typeof(DownloadJobCommandArgs)));
            if (_verbs.Contains("SelectMultipleJobs"))
                list.Add(new VerbExecute("SelectMultipleJobs", OnDownloadJobs, typeof(DownloadJobsCommandArgs)));
            return list.ToArray();
        }

        /// <summary>
        /// Passes the dead process to CallbackCreator, then warns about the exit unless Dispose has
        /// started.
        /// </summary>
        private void _pm_ProcessExited(object sender, ProcessExitEventArgs e)
        {
            CallbackCreator.OnProcessTerminated(e.Process);
            if (!_disposed)
                ReportDriverError();
        }

        /// <summary>
        /// A connection before Init is skipped because there is no token yet. After a restart,
        /// DoInit runs again so the new host gets a fresh token and state.
        /// </summary>
        private void _pm_Connected(object sender, EventArgs e)
        {
            if (_driverToken != null)
                DoInit();
        }

        /// <summary>
        /// Takes the host from the process manager, sends the URI and current system properties,
        /// and applies the returned state, replacing the token and verb list.
        /// </summary>
        private void DoInit()
        {
            var host = _pm.GetDriver();
            var result = host.Client.Init(_uri, GetSystemProperties());
            _driverToken = result.Token;
            _verbs = result.Verbs;
            SetResult(result.State);
        }

        /// <summary>
        /// Returns as soon as the request is sent; the host's reply goes through the registered
        /// handler to SetResult and completes cex. Only RemotingException is handled here, and any
        /// other exception propagates.
        /// </summary>
        void OnPoll(IOperationCompletion cex)
        {
            try
            {
                var state = GetDriverState();
                var host = _pm.GetDriver();
                var cb = CallbackCreator.RegisterHandler(host.Process, SetResult, cex);
                host.Client.Poll(_driverToken, state, cb.Handler, cb.StateObject);
            }
            catch (RemotingException)
            {
                _pm.Close();
                _propertyBag["Status"] = new GARMETEC.Service.Api.Devices.Standard.DeviceStatus(GARMETEC.Service.Api.Devices.Standard.Status.DISCONNECTED);
                cex.SignalComplete(CmdStatus.Failed(), null);
            }
        }

        /// <summary>
        /// The completion object is also the download command. The job's image is replaced with the
        /// resolved XML before the job is sent, so the host sees local copies of repository logos.
        /// </summary>
        void OnDownloadJob(IOperationCompletion cex)
        {
            ImageResolver.IImageCopy copy = null;
            try
            {
                var cmd = cex as IDownloadJobCommand;
                var state = GetDriverState();
                var host = _pm.GetDriver();
                copy = ImageResolver.ResolveImage(_callback.SystemServiceContainer, ((IJobInstance)cmd.Job).Image);
                ((IJobInstance)cmd.Job).Image = copy.ImageXml;
                // The temporary copies are deleted when the host reports the result (or the call to
                // it fails), so they stay in place for the whole download.
                var handler = new CallbackCreator.DriverResultHandler(result =>
                {
                    copy.Dispose();
                    SetResult(result);
                });
                var cb = CallbackCreator.RegisterHandler(host.Process, handler, cex);
                host.Client.DownloadJob(_driverToken, state, cmd.Job, cb.Handler, cb.StateObject);
            }
            catch (RemotingException)
            {
                // If the image was already resolved when the call failed, its temporary folder is
                // removed here because the result handler will never run.
                if (copy != null)
                    copy.Dispose();
                _pm.Close();
                _propertyBag["Status"] = new GARMETEC.Service.Api.Devices.Standard.DeviceStatus(GARMETEC.Service.Api.Devices.Standard.Status.DISCONNECTED);
                cex.SignalComplete(CmdStatus.Failed(), null);
            }
        }

        /// <summary>
        /// Same flow as the single download, but all job images are resolved together. ResolveImage
        /// keeps order, so copy i belongs to job i, and one Dispose removes the shared folder.
        /// </summary>
        void OnDownloadJobs(IOperationCompletion cex)
        {
            ImageResolver.IImageCopies copies = null;
            try
            {
                var cmd = cex as IMultipleDownloadJobCommand;
                var state = GetDriverState();
                var host = _pm.GetDriver();

                string[] images = new string[cmd.Jobs.Length];
                for (int i = 0; i < images.Length; i++)
                    images[i] = ((IJobInstance)cmd.Jobs[i]).Image;

                copies = ImageResolver.ResolveImage(_callback.SystemServiceContainer, images);
                for (int i = 0; i < images.Length; i++)
                    ((IJobInstance)cmd.Jobs[i]).Image = copies.ImageXmls[i];

                var handler = new CallbackCreator.DriverResultHandler(result =>
                {
                    copies.Dispose();
                    SetResult(result);
                });
                var cb = CallbackCreator.RegisterHandler(host.Process, handler, cex);
                host.Client.DownloadJob(_driverToken, state, cmd.Jobs, cb.Handler, cb.StateObject);
            }
            catch (RemotingException)
            {
                if (copies != null)
                    copies.Dispose();
                _pm.Close();
                _propertyBag["Status"] = new GARMETEC.Service.Api.Devices.Standard.DeviceStatus(GARMETEC.Service.Api.Devices.Standard.Status.DISCONNECTED);
                cex.SignalComplete(CmdStatus.Failed(), null);
            }
        }

        /// <summary>
        /// Unwraps the state carried in a host reply and applies it.
        /// </summary>
        void SetResult(PrinterHost.DriverResult after)
        {
            SetResult(after.State);
        }

        /// <summary>
        /// Applies changes in a fixed order: configuration, then property bag, then system
        /// properties.
        /// </summary>
        void SetResult(PrinterHost.CallResult after)
        {
            SetDriverConfig(after);
            SetPropertyBag(after);
            SetSystemProperties(after);
        }
        
        /// <summary>
        /// Add sets or overwrites a key and Remove deletes it; other change types are ignored, and
        /// a remove also takes its key from NewValue.
        /// </summary>
        private void SetSystemProperties(PrinterHost.CallResult after)
        {
            var systemContainer = (ISystemServiceContainer)_callback.GetService(typeof(ISystemServiceContainer));
            var systemProperties = (ISystemProperties)systemContainer.GetService("SystemProperties");
            foreach (var change in after.SystemProperties)
            {
                if (change.ChangeType == PrinterHost.ChangeType.Add)
                    systemProperties[change.NewValue.Key] = change.NewValue.Value;
                else if (change.ChangeType == PrinterHost.ChangeType.Remove)
                    systemProperties.Delete(change.NewValue.Key);
            }
        }

        /// <summary>
        /// Changes are applied in list order, so Begin and End markers from the host bracket
        /// batched updates on the bag.
        /// </summary>
        void SetPropertyBag(PrinterHost.CallResult after)
        {
            foreach (var change in after.PropertyBag)
            {
                if (change.ChangeType == PrinterHost.ChangeType.Add)
                    _propertyBag[change.NewValue.Key] = change.NewValue.Value;
                else if (change.ChangeType == PrinterHost.ChangeType.Remove)
                    _propertyBag.Remove(change.NewValue.Key);
                else if (change.ChangeType == PrinterHost.ChangeType.EndPropertyBagUpdate)
                    _propertyBag.CompletedUpdate();
                else if (change.ChangeType == PrinterHost.ChangeType.BeginPropertyBagUpdate)
                    _propertyBag.BeginUpdate();
            }
        }

        /// <summary>
        /// Only Add and Remove affect the plug-in configuration; other change types are skipped.
        /// </summary>
        void SetDriverConfig(PrinterHost.CallResult after)
        {
            var config = (IPlugInConfig)_callback.GetService(typeof(IPlugInConfig));
            foreach (var change in after.Configuration)
            {
                if (change.ChangeType == PrinterHost.ChangeType.Add)
                    config.SetProperty(change.NewValue.Key, change.NewValue.Value);
                else if (change.ChangeType == PrinterHost.ChangeType.Remove)
                    config.RemoveProperty(change.NewValue.Key);
            }
        }

        /// <summary>
        /// Builds the snapshot the host needs for each call. The property bag is read through
        /// reflection, which relies on its concrete type having a non-public instance property
        /// named Dictionary that returns an IDictionary.
        /// </summary>
        PrinterHost.DriverState GetDriverState()
        {
            var state = new PrinterHost.DriverState();
            var configuration = (IDictionary)_callback.GetService(typeof(IDictionary));
            state.Configuration = DictionaryUtils.GetValues(configuration);
            state.Id = _callback.ID;

            var bf = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty;
            var prop = _propertyBag.GetType().GetProperty("Dictionary", bf);
            IDictionary propertyBag = (IDictionary)prop.GetValue(_propertyBag, new object[0]);
            state.PropertyBag = DictionaryUtils.GetValues(propertyBag);

            state.SystemProperties = GetSystemProperties();
            return state;
        }

        /// <summary>
        /// Used both when initializing and when building each snapshot, so the host always sees the
        /// current system properties.
        /// </summary>
        private PrinterHost.KeyAndValue[] GetSystemProperties()
        {
            var systemContainer = (ISystemServiceContainer)_callback.GetService(typeof(ISystemServiceContainer));
            var systemProperties = (ISystemProperties)systemContainer.GetService("SystemProperties");
            var converted = DictionaryUtils.GetSystemProperties(systemProperties);
            return converted;
        }

        /// <summary>
        /// The message is reported as a warning and includes the node name from the callback.
        /// </summary>
        private void ReportDriverError()
        {
            string message = string.Format("The driver hosting process for node '{0}' terminated abnormally. The host process will be restarted", _callback.Name);
            IErrorReportService errorReport = (IErrorReportService)_callback.GetService(typeof(IErrorReportService));
            errorReport.Report(new CmdMsg(CmdMsgType.Warning, message) );

        }
    }
}
