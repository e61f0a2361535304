namespace GARMETEC.Service.Devices {
	/// <summary>
	/// A command can terminate in ways other than those listed explicitly here, for example "by
	/// compromise". We somewhat optimistically choose the value 1 to mean "completed normally".
	/// </summary>
	internal enum CommandTermination {
		/// <summary>
		/// Zero is the enum default, so an unset termination reads as Stuck.
		/// </summary>
		Stuck = 0,
		CompletedNormally = 1
	}
}
