namespace GARMETEC.Service.Devices {
	/// <summary>For objects which want a utility interface for this property.</summary>
	internal interface IIsEmpty {
		/// <summary>Does the object contain anything useful?</summary>
		/// <value><c>true</c> if the object contains something useful; otherwise, <c>false</c>.</value>
		bool IsEmpty { get; }
	}
}
