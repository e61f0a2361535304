namespace GARMETEC.Service.Api.Data.ProductionTables
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// How an import is applied to the production tables.
	/// </summary>
	public enum CommitMode
	{
		/// <summary>Rows of the file replace rows with the same key; other rows stay.</summary>
		Merge = 0,
		/// <summary>Each table in the file replaces the table's rows.</summary>
		Replace = 1
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// The system service "ImportDatabase": production tables to a file and back.
	/// </summary>
	public interface IImportDatabaseService
	{
		ICmdMsg[] Import(byte[] file, CommitMode mode);

		byte[] ExportSchema();
	}
}
