/*
 * Defines the contract between the host and its callers. Init registers a driver and returns a
 * token, and every later call names that driver by the token. Poll and both DownloadJob overloads
 * do not return a result. They report through an IDriverResultHandler, and each callback receives
 * the callbackState the caller supplied.
 */
using System;

using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Devices.Interfaces;

namespace PrinterHost {
    public interface IDriverHostService {
	InitResult Init(string driverUri, KeyAndValue[] SystemProperties);
	void Poll(string token, DriverState state, IDriverResultHandler result, object callbackState);
	void DownloadJob(string token, DriverState state, IMachineSpecificJob job, IDriverResultHandler result, object callbackState);
	void DownloadJob(string token, DriverState state, IMachineSpecificJob[] job, IDriverResultHandler result, object callbackState);
	void Dispose(string token);
    }
    public interface IDriverResultHandler {
	/// <summary>
	/// Called once at the end of each Poll or DownloadJob, whether it succeeds or fails.
	/// </summary>
	void Complete(DriverResult result, object state);
	void Progress(int percentage, string message, object state);
    }

    [Serializable]
    public enum Result : int { OK = 0, Fail = 1 }

    [Serializable]
    public struct InitResult {
	public CallResult State;
	public string[] Verbs;
	public string Token;
    }
}
