/*
 * Hosts drivers behind a token and runs their commands on background threads. Init creates a
 * Driver, stores it in a static dictionary under a fresh GUID string, and returns that token with
 * the driver's verbs and state. Poll and both DownloadJob overloads do four things. They look up
 * the driver, apply the caller's DriverState to it, create the named command, and submit it on a
 * thread-pool thread. The outcome is reported to the handler. Completing turns any exception into
 * a Fail result, so the handler always receives exactly one Complete call. Dispose removes the
 * driver and ends the application once no drivers remain.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Windows.Forms;

using log4net;

using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Api.Devices.Commands;
using GARMETEC.Service.Core.Utilities;
using GARMETEC.Service.Devices.Interfaces;


namespace PrinterHost
{
    public class DriverHostService : MarshalByRefObject, IDriverHostService
    {
        /// <summary>
        /// Returning null gives this remoting object no lease, so it is not collected while callers
        /// still hold a proxy to it.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }

        #region IDriverHostService Members

        public InitResult Init(string driverUri, KeyAndValue[] SystemProperties)
        {
            DriverState state = new DriverState();
            state.SystemProperties = SystemProperties;

            Driver driver = new Driver(driverUri, state);

            DriverResult Result = driver.CreateResult();

            InitResult Response = new InitResult();

            Response.State = Result.State;
            // A new GUID string for each Init, so several drivers can share one host without their
            // tokens clashing.
            Response.Token = Guid.NewGuid().ToString();
            Response.Verbs = driver.Verbs;

            // The dictionary is static and is reached from background threads, so every access
            // takes this lock.
            lock (_drivers)
            {
                _drivers.Add(Response.Token, driver);
            }

            return Response;
        }

        public void Poll(string token, DriverState state, IDriverResultHandler handler, Object callbackState)
        {
            ThreadStart doWork = Completing(handler, callbackState, delegate()
            {
                Driver driver = GetDriver(token, state);

                ICommandExecute command = driver.CreateCommand("Poll");

                CommandSubmitter.AttachProgress(command, handler, callbackState);

                CommandCompleteEventArgs cea = CommandSubmitter.Submit(command);

                DriverResult Result = driver.CreateResult();

                Result.Reason = (String)cea.Status.Reason;
                // Any status other than CmdResponse.OK, whatever its value, becomes Result.Fail.
                Result.Status = (cea.Status.Status == CmdResponse.OK) ? Result.Status = PrinterHost.Result.OK : Result.Status = PrinterHost.Result.Fail;
                Result.CmdResultObject = cea.Result;

                handler.Complete(Result, callbackState);
            });

            // The asynchronous delegate call runs doWork on a thread-pool thread, and Poll returns
            // at once. doWork is passed as the async state so CallbackComplete can call EndInvoke
            // on the same delegate.
            doWork.BeginInvoke(CallbackComplete, doWork);
        }

        /// <summary>
        /// Runs when the background work ends. Calling EndInvoke completes the asynchronous call,
        /// and any exception it rethrows is swallowed. Such failures have already been reported
        /// through the handler inside Completing.
        /// </summary>
        private static void CallbackComplete(IAsyncResult result)
        {
            try
            {
                ThreadStart method = (ThreadStart)result.AsyncState;
                method.EndInvoke(result);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Wraps the work so that an exception from it (an unknown token, a command that throws)
        /// still reaches the caller: its handler completes as failed, the message as the reason.
        /// </summary>
        private static ThreadStart Completing(IDriverResultHandler handler, Object callbackState, ThreadStart work)
        {
            return delegate()
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    DriverResult Result = new DriverResult();
                    Result.State.SystemProperties = new Change[0];
                    Result.State.PropertyBag = new Change[0];
                    Result.State.Configuration = new Change[0];
                    Result.Status = PrinterHost.Result.Fail;
                    Result.Reason = ex.Message;
                    handler.Complete(Result, callbackState);
                }
            };
        }

        private static Driver GetDriver(string token, DriverState state)
        {
            Driver driver = null;

            lock (_drivers)
            {
                if (!_drivers.TryGetValue(token, out driver))
                {
                    throw new ArgumentException("No driver", "token");
                }
            }

            // Called outside the lock. Each request's DriverState is applied before the command is
            // created, so the command sees the caller's current properties.
            driver.SetState(state);

            return driver;
        }

        public void DownloadJob(string token, DriverState state, IMachineSpecificJob[] jobs, IDriverResultHandler resultCallback, Object callbackState)
        {
            ThreadStart doWork = Completing(resultCallback, callbackState, delegate()
            {
                Driver driver = GetDriver(token, state);

                ICommandExecute command = driver.CreateCommand("SelectMultipleJobs");

                IMultipleDownloadJobCommand cmd = command as IMultipleDownloadJobCommand;

                // If the driver's command does not implement IMultipleDownloadJobCommand, cmd is
                // null and this line throws. Completing then reports that exception as a Fail
                // result.
                cmd.Jobs = jobs;

                CommandSubmitter.AttachProgress(command, resultCallback, callbackState);

                CommandCompleteEventArgs cea = CommandSubmitter.Submit(command);

                DriverResult Result = driver.CreateResult();

                Result.Reason = (String)cea.Status.Reason;
                Result.Status = (cea.Status.Status == CmdResponse.OK) ? Result.Status = PrinterHost.Result.OK : Result.Status = PrinterHost.Result.Fail;
                Result.CmdResultObject = cea.Result;

                resultCallback.Complete(Result, callbackState);
            });

            doWork.BeginInvoke(CallbackComplete, doWork);
        }

        public void DownloadJob(string token, DriverState state, IMachineSpecificJob job, IDriverResultHandler resultCallback, Object callbackState)
        {
            ThreadStart doWork = Completing(resultCallback, callbackState, delegate()
            {
                Driver driver = GetDriver(token, state);

                ICommandExecute command = driver.CreateCommand("SelectJob");

                CommandSubmitter.AttachProgress(command, resultCallback, callbackState);

                IDownloadJobCommand cmd = command as IDownloadJobCommand;

                // Same pattern as the multi-job overload. A command of another type leads to a
                // Fail result through Completing.
                cmd.Job = job;

                CommandCompleteEventArgs cea = CommandSubmitter.Submit(command);

                DriverResult Result = driver.CreateResult();

                Result.Reason = (String)cea.Status.Reason;
                Result.Status = (cea.Status.Status == CmdResponse.OK) ? Result.Status = PrinterHost.Result.OK : Result.Status = PrinterHost.Result.Fail;
                Result.CmdResultObject = cea.Result;

                resultCallback.Complete(Result, callbackState);
            });

            doWork.BeginInvoke(CallbackComplete, doWork);
        }

        public void Dispose(string token)
        {
            Driver driver = null;
            bool lastDriver;

            lock (_drivers)
            {
                if (!_drivers.TryGetValue(token, out driver))
                {
                    throw new ArgumentException("No driver", "token");
                }

                // Removal and the emptiness check happen under one lock. This way exactly one
                // Dispose call sees the count reach zero.
                _drivers.Remove(token);
                lastDriver = _drivers.Count == 0;
            }

            // Disposed outside the lock, so a slow driver teardown does not block other threads'
            // lookups.
            driver.Dispose();

            if (lastDriver)
            {
                // The host process lives only as long as it has drivers. Disposing the last one
                // ends the message loop.
                Application.Exit();
            }
        }

        #endregion


        /// <summary>
        /// Maps each token to its driver. It is shared by every DriverHostService instance in the
        /// process.
        /// </summary>
        private static readonly IDictionary<string, Driver> _drivers = new Dictionary<string, Driver>();
    }
}
