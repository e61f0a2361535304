/*
 * Defines the message, status and log types that commands use to report how they went. CmdMsg
 * holds a type and a final text, either given directly or looked up by key through an
 * IResourceManager and formatted with arguments. IErrorLog gathers such messages and counts them
 * by type. LocalisedMessage wraps plain text for progress or status, and CmdStatus pairs an OK or
 * Failed response with an optional LocalisedMessage reason. Each class keeps its values in
 * readonly fields set only by its constructor.
 */
using System;
using System.Globalization;
using System.Threading;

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

	//-------------------------------------------------------------------------
	/// <summary>
	/// A message whose text is looked up by key in a resource manager, in the current UI culture.
	/// </summary>
	[Serializable]
	public class CmdMsg : ICmdMsg
	{
		readonly CmdMsgType _type;
		readonly string _message;

		public CmdMsg(CmdMsgType type, string message)
		{
			_type = type;
			_message = message;
		}

		/// <summary>
		/// The text is resolved once, here, in the current UI culture of the constructing thread,
		/// so a later change of culture does not alter Message.
		/// </summary>
		public CmdMsg(CmdMsgType type, IResourceManager rm, string key, params object[] args)
			: this(type, Format(rm, key, args))
		{
		}

		public static CmdMsg Error(IResourceManager rm, string key, params object[] args)
		{
			return new CmdMsg(CmdMsgType.Error, rm, key, args);
		}

		public static CmdMsg Info(string message)
		{
			return new CmdMsg(CmdMsgType.Information, message);
		}

		public CmdMsgType Type { get { return _type; } }

		public string Message { get { return _message; } }

		public override string ToString()
		{
			// Uses the enum name as the prefix, for example "Warning: Low ink".
			return _type + ": " + _message;
		}

		/// <summary>
		/// Uses the key itself as the text when rm is null or has no string for the key. Skips
		/// string.Format when there are no args, so literal braces in such text are kept. With text
		/// "Job {0} stopped" and args {"J1"}, the result is "Job J1 stopped"; a placeholder with no
		/// matching arg makes string.Format throw FormatException.
		/// </summary>
		internal static string Format(IResourceManager rm, string key, object[] args)
		{
			string text = rm == null ? null : rm.GetString(key, Thread.CurrentThread.CurrentUICulture);
			if (text == null)
				text = key;
			return (args == null || args.Length == 0) ? text : string.Format(text, args);
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Collects the messages of an operation.
	/// </summary>
	public interface IErrorLog
	{
		void Add(ICmdMsg msg);

		int Count(CmdMsgType type);

		ICmdMsg[] Messages { get; }
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Text that crosses process boundaries with a command's progress or status.
	/// </summary>
	[Serializable]
	public class LocalisedMessage
	{
		readonly string _text;

		public LocalisedMessage(string text)
		{
			_text = text;
		}

		/// <summary>
		/// A null message converts to a null string instead of throwing.
		/// </summary>
		public static explicit operator string(LocalisedMessage message)
		{
			return message == null ? null : message._text;
		}

		public override string ToString()
		{
			return _text;
		}
	}

	//-------------------------------------------------------------------------
	public enum CmdResponse
	{
		OK,
		Failed
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// How a command ended.
	/// </summary>
	[Serializable]
	public class CmdStatus
	{
		readonly CmdResponse _status;
		readonly LocalisedMessage _reason;

		public CmdStatus(CmdResponse status, LocalisedMessage reason)
		{
			_status = status;
			_reason = reason;
		}

		public static CmdStatus OK()
		{
			return new CmdStatus(CmdResponse.OK, null);
		}

		public static CmdStatus Failed()
		{
			return new CmdStatus(CmdResponse.Failed, null);
		}

		public CmdResponse Status { get { return _status; } }

		public LocalisedMessage Reason { get { return _reason; } }

		public override string ToString()
		{
			// Prints the response name alone, or with the reason's text in brackets, as in "Failed
			// (reason)".
			return _reason == null ? _status.ToString() : _status + " (" + _reason + ")";
		}
	}
}
