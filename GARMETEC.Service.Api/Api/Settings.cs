namespace GARMETEC.Service.Api
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// An XML settings document of one application and user, read and written by XPath.
	/// </summary>
	public interface ISettingsDocument
	{
		/// <summary>Starts a new, empty document.</summary>
		void Initialise();

		void Open(string application, string user);

		/// <summary>Opens the stored document; with create, starts a new one when none is stored.</summary>
		void Open(string application, string user, bool create);

		/// <summary>Opens the most recent good revision; false when there is none.</summary>
		bool Recover(string application, string user);

		void Close();

		bool IsOpen { get; }

		void Save(string application, string user);

		string GetValue(string xpath, string defaultValue);

		void SetValue(string xpath, string strValue);

		string GetXML(string xpath, string deflt);

		string GetOuterXML(string xpath, string deflt);

		void SetXML(string xpath, string xml);

		void Remove(string xpath);
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The settings system service (type id "SystemService.Settings").
	/// </summary>
	public interface ISettingsManager
	{
		/// <summary>The current user's settings of the running program.</summary>
		ISettingsDocument UserSettings { get; }
	}
}
