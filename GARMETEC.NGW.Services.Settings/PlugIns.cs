using GARMETEC.PlugIns.Attributes;
using GARMETEC.NGW.Services.Settings;

[assembly: PlugIn("SystemService.Settings", typeof(SettingsManager))]
