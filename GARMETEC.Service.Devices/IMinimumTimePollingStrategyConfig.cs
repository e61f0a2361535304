namespace GARMETEC.Service.Devices {
	using System;
	using GARMETEC.Service.Api;

	/// <summary>
	/// Provides minimum poll times
	/// </summary>
	internal interface IMinimumTimePollingStrategyConfig {
		/// <summary>Fires whenever the values change.</summary>
		event EventHandler Changed;

		/// <summary>
		/// The factor used to reduce polling when a device is absent. For example, to reduce
		/// polling to one-tenth when a device is absent, the value should be 10.
		/// </summary>
		/// <value>The absent poll reduction factor.</value>
		float AbsentPollReductionFactor { get; }

		/// <summary>The time that must elapse between polls before attempting another poll.</summary>
		/// <value>The time to wait in milliseconds.</value>
		int TimeToWait { get; }

		/// <summary>Gets the minimum polling time for a specific resource.</summary>
		/// <param name="target">The resource.</param>
		/// <returns>The time to wait in milliseconds.</returns>
		int GetMinPollTime(IID target);
	}
}
