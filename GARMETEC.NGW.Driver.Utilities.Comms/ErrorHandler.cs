namespace GARMETEC.NGW.Driver.Utilities.Comms
{
	/// <summary>
	/// Callback for errors on send.
	/// </summary>
	public delegate void ErrorHandler(Processor sender, ErrorArgs args);
}
