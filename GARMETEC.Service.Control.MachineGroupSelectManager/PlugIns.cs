using GARMETEC.PlugIns.Attributes;
using GARMETEC.Service.Control.MachineGroupSelectManager;

[assembly: PlugIn("MachineGroupSelectManager", typeof(MachineGroupSelectManager))]
