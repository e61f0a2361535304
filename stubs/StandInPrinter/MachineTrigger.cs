// Part of the stand-in for a real printer's device-driver plug-in (StandInPrinterDriver.cs): the
// machine trigger. A job the printer's operator asks for (the simulator's TRIGGER answer, read on each
// poll) goes to the device's IDownloadJobService.RequestJob; the verbs "RequestUserInput" (the printer
// answers each prompt, PROMPT <name>=<value>) and "GroupSelectionResult" (RESULT <device>=<status>, ...)
// carry a group selection's prompts and per-device results to the printer.
using System;
using GARMETEC.NGW.Driver.Utilities.Comms;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Devices.Commands;
using GARMETEC.Service.Devices.Interfaces;

namespace StandInPrinter
{
	public partial class StandInPrinterDriver
	{
		/// <summary>"JOB [USER]" as the printer reported it; nothing when the operator asked for no job.</summary>
		internal void RequestJob(string request)
		{
			string[] words = request.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
			IDownloadJobService service = words.Length == 0 ? null : _callback.GetService(typeof(IDownloadJobService)) as IDownloadJobService;
			if (service != null)
				service.RequestJob(words[0], words.Length > 1 ? words[1].Trim() : null);
		}
	}

	/// <summary>Each prompt goes to the printer, which answers it; then the answers are handed back.</summary>
	public class RequestUserInputCommand : PrinterCommand, IRequestUserInputCommand
	{
		public RequestUserInputCommand(StandInPrinterDriver driver)
			: base(driver, "RequestUserInput")
		{
		}

		public InputInfo[] UserInfo { get; set; }

		public UserInputResolvedHandler Resolved { get; set; }

		protected override void Run()
		{
			Ask(0);
		}

		void Ask(int index)
		{
			if (index == UserInfo.Length)
			{
				Finish(CmdStatus.OK());
				Resolved(CmdStatus.OK(), UserInfo, null);
				return;
			}
			UserInputInfo prompt = new UserInputInfo(UserInfo[index]);
			Request("PROMPT " + prompt.Name + "=" + prompt.CurrentValue, answer =>
			{
				prompt.CurrentValue = answer;
				Ask(index + 1);
			});
		}

		protected override void OnError(ErrorArgs args)
		{
			Resolved(CmdStatus.Failed(), UserInfo, null);
		}
	}

	/// <summary>The per-device results of a group selection, shown by the printer.</summary>
	public class GroupSelectionResultCommand : PrinterCommand, IGroupSelectionResultCommand
	{
		public GroupSelectionResultCommand(StandInPrinterDriver driver)
			: base(driver, "GroupSelectionResult")
		{
		}

		public NodeAndResult[] SelectionStatus { get; set; }

		protected override void Run()
		{
			string[] results = Array.ConvertAll(SelectionStatus, r => r.Node.Name + "=" + r.Result.Status);
			Request("RESULT " + string.Join(", ", results), reply => Finish(CmdStatus.OK()));
		}
	}
}
