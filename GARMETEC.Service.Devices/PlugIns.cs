using GARMETEC.PlugIns.Attributes;
using GARMETEC.Service.Devices;
using GARMETEC.Service.Devices.Connections;

[assembly: PlugIn("NodeManager", typeof(NodeManager))]
[assembly: PlugIn("GroupManager", typeof(GroupManager))]
[assembly: PlugIn("ConnectionTransactionCreator", typeof(ConnectionTransactionCreator))]
[assembly: PlugIn("NodeIdDiagnosticService", typeof(NodeIdDiagnosticService))]
[assembly: PlugIn("MinimumTimePollingStrategy", typeof(MinimumTimePollingStrategy))]
[assembly: PlugIn("RoundRobinPollingStrategy", typeof(RoundRobinPollingStrategy))]
