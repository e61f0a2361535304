using GARMETEC.Service.Api;

namespace GARMETEC.Service.Devices
{
	/// <summary>
	/// Removes its target node once the commands queued before it have run.
	/// </summary>
	internal class RemoveNodeCommand : NodeCommand
	{
		public RemoveNodeCommand()
			: base("RemoveNode")
		{
		}

		protected override void CheckedPerform()
		{
			NodeManager.Instance.PerformRemoveNode(Node);
			SignalCompletion(CmdStatus.OK());
		}
	}
}
