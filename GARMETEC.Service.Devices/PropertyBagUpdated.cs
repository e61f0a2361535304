namespace GARMETEC.Service.Devices {
	using GARMETEC.Service.Api.Devices;

	/// <summary>
	/// Notifies that the property bag has been updated for a given controller. If the property
	/// value is null then it has been removed.
	/// </summary>
	internal delegate void PropertyBagUpdated(ChangedProperty[] updates);
}
