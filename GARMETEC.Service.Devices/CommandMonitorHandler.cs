/*
 * Declares a callback taking an executing command and the reason its run ended.
 */
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices;
using GARMETEC.Service.Devices.Interfaces;

namespace GARMETEC.Service.Devices
{
    internal delegate void CommandMonitorHandler(ICommandExecute cmd, CommandTermination reason);

}
