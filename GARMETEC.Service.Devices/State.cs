namespace GARMETEC.Service.Devices {
	/// <summary>The status of dispatch operations.</summary>
	internal enum State {
		/// <summary>The state is not error nor unlicensed</summary>
		OK = 0,

		/// <summary>Failure to dispatch an Unlicensed exception</summary>
		Unlicensed = 1,
		/// <summary>
		/// Error and Unlicensed are separate values, and neither equals the default OK.
		/// </summary>
		Error = 2
	}
}
