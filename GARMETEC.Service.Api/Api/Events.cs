namespace GARMETEC.Service.Api
{
	//-------------------------------------------------------------------------
	public interface IEvent
	{
	}

	//-------------------------------------------------------------------------
	public interface ISubscriber
	{
		void EventFired(IEvent evt);
	}

	//-------------------------------------------------------------------------
	public interface IBatchSubscriber
	{
	}
}
