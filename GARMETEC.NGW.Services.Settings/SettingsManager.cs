using System;
using System.Windows.Forms;

using GARMETEC.Service.Api;

namespace GARMETEC.NGW.Services.Settings
{
	/// <summary>
	/// Gives the current user's settings document of the running program. The document is
	/// opened on first use (recovered when damaged, created when absent) and saved when the
	/// process exits.
	/// </summary>
	public class SettingsManager : ISettingsManager
	{
		public SettingsManager() {}

		public static ISettingsDocument UserSettings
		{
			get
			{
				lock (_lock)
				{
					if (_userSettings == null)
					{
						string application = Application.ProductName;
						string user = Environment.UserName;
						SettingsDocumentImpl doc = new SettingsDocumentImpl();
						try
						{
							doc.Open(application, user, true);
						}
						catch (Exception)
						{
							if (!doc.Recover(application, user))
								doc.Initialise();
						}
						AppDomain.CurrentDomain.ProcessExit += delegate { doc.Save(application, user); };
						_userSettings = doc;
					}
					return _userSettings;
				}
			}
		}

		ISettingsDocument ISettingsManager.UserSettings
		{
			get { return UserSettings; }
		}

		private static ISettingsDocument _userSettings;
		private static readonly object _lock = new object();
	}
}
