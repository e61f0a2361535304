namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// Summary description for SelectResult.
	/// </summary>
    public enum SelectResult
	{
		/// <summary>
        /// Does not indicate a hit had occured.
		/// </summary>
		NOFIELDHIT,
        /// <summary>
        /// An object was hit and the selection has already been updated. A move may follow.
        /// </summary>
        SELECTORMOVEFIELDS,
	}
}
