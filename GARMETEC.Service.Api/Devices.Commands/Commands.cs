using System;
using System.Collections;
using GARMETEC.Service.Api.Data;

namespace GARMETEC.Service.Api.Devices.Commands
{
	//-------------------------------------------------------------------------
	public interface ISetConfigCommand : IConfigurable
	{
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The arguments of a "SelectJob" command.
	/// </summary>
	public interface IDownloadJobCommand
	{
		IMachineSpecificJob Job { get; set; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The arguments of a "SelectMultipleJobs" command.
	/// </summary>
	public interface IMultipleDownloadJobCommand
	{
		IMachineSpecificJob[] Jobs { get; set; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Called by the device with the answers to its prompts.
	/// </summary>
	public delegate void UserInputResolvedHandler(CmdStatus status, InputInfo[] resolved, IDictionary additionalProperties);

	//-------------------------------------------------------------------------
	/// <summary>
	/// The arguments of a "RequestUserInput" command.
	/// </summary>
	public interface IRequestUserInputCommand
	{
		InputInfo[] UserInfo { set; }

		UserInputResolvedHandler Resolved { set; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The arguments of a "GroupSelectionResult" command.
	/// </summary>
	public interface IGroupSelectionResultCommand
	{
		NodeAndResult[] SelectionStatus { set; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// How a device's part of a group selection ended.
	/// </summary>
	[Serializable]
	public class NodeAndResult
	{
		readonly INode _node;
		readonly CmdStatus _result;

		public NodeAndResult(INode node, CmdStatus result)
		{
			_node = node;
			_result = result;
		}

		public INode Node { get { return _node; } }

		public CmdStatus Result { get { return _result; } }
	}
}
