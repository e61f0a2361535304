using GARMETEC.PlugIns.Attributes;
using OopDriver;

[assembly: PlugIn("OopDriverFactory", typeof(OopDriverFactory))]
