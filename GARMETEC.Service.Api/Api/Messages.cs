namespace GARMETEC.Service.Api
{
	//-------------------------------------------------------------------------
	public enum CmdMsgType
	{
		Information,
		Warning,
		Error
	}

	//-------------------------------------------------------------------------
	public interface ICmdMsg
	{
		CmdMsgType Type { get; }

		string Message { get; }
	}
}
