/*
 * Carries a command's outcome: change arrays, OK or Fail status, reason text, and the raw command
 * result.
 */
using System;

using GARMETEC.Service.Api.Data;

namespace PrinterHost
{
    [Serializable]
    public struct DriverResult
    {
        public CallResult State;

        public Result Status;

        public string Reason;

        public Object CmdResultObject;
    }
}
