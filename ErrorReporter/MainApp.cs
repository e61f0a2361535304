/*
 * Shows an optional message box and then optionally starts another program, both set by
 * command-line switches of the form /name=value. Main creates the app and calls Run, which parses
 * every argument into the fields before acting on them.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

namespace ErrorReporter
{
	public class MainApp
	{
		string				_caption;
		string				_msg;
		string				_run;
		string				_args;
		int					_level;

		#region Constructor

		public MainApp()
		{
			_caption	= string.Empty;
			_msg		= string.Empty;
			_run		= string.Empty;
			_args		= string.Empty;
			_level		= -1; // 0 is information, 1 is warning, anything else is error
		}
		#endregion

		[STAThread]
		static void Main(string[] args)
		{
			MainApp app = new MainApp();

			app.Run(args);
		}

		#region private methods
		
		private void Run(string[] args)
		{
			this.ParseCmdLine(args);

			if(_msg.Length > 0)
			{
				MessageBoxIcon icon;

				// With no /level switch, _level stays -1 and falls to the default case, so the
				// icon is Error.
				switch(this._level)
				{
					case 0:
						icon = MessageBoxIcon.Information;
						break;

					case 1:
						icon = MessageBoxIcon.Warning;
						break;

					case 2:
						icon = MessageBoxIcon.Error;
						break;

					default:
						icon = MessageBoxIcon.Error;
						break;
				}

				MessageBox.Show(this._msg, this._caption, MessageBoxButtons.OK, icon);
			}

			// MessageBox.Show blocks, so the program starts only after the message is dismissed.
			if(this._run.Length > 0)
			{
				try
				{
					// Start the process.
					Process.Start(this._run, this._args);
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message, this._caption, MessageBoxButtons.OK, MessageBoxIcon.Stop);
				}
			}
		}

		private void ParseCmdLine(string[] args)
		{
			foreach (string s in args)
			{
				// Arguments without a leading slash are ignored.
				if(s.StartsWith("/"))
				{
					// this is one of ours, parse it
					int equalsIndex = s.IndexOf('=');

					// Don't do IndexOf('/'),cause / is a valid character in msg and args for MessageBox
					string directive = s.Substring(1, (equalsIndex == -1) ? (s.Length - 1) : (equalsIndex - 1));

					string value = string.Empty;

					if(equalsIndex != -1)
					{
						// Only the first '=' splits the argument, so "/msg=a=b" gives the value
						// "a=b", while "/run" alone gives an empty value.
						value = s.Substring(equalsIndex + 1);
					}

					this.ProcessDirective(directive, value);
				}
			}
		}
		
		private void ProcessDirective(string directive, string args)
		{
			// Switch names match in any case, unknown names are dropped, and a repeated switch
			// overwrites the earlier one, except level.
			switch(directive.ToLower())
			{
				case "msg":
					this._msg = args;
					break;
                     
				case "caption":
					this._caption = args;
					break;
                     
				case "level":
					int level = int.Parse(args);
					// The highest level given wins, so "/level=2 /level=0" leaves 2.
					this._level = Math.Max(this._level, level);
					break;
                     
				case "run":
					this._run = args;
					break;

				case "args":
					this._args = args;
					break;
			}         
		}
		#endregion
	}
}
