namespace GARMETEC.Service.Api.Devices
{
	//-------------------------------------------------------------------------
	public interface INode : IPlugIn
	{
	}
}
