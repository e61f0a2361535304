using System;

namespace GARMETEC.Service.Api.Data
{
	//-------------------------------------------------------------------------
	public enum DataItemHint
	{
		Subscribe,
		Unsubscribe
	}

	//-------------------------------------------------------------------------
	public class DataItemChangedInfo
	{
		readonly string _dataItem;
		readonly DataItemHint _hint;

		public DataItemChangedInfo(string dataItem, DataItemHint hint)
		{
			_dataItem = dataItem;
			_hint = hint;
		}

		public string DataItem
		{
			get { return _dataItem; }
		}

		public DataItemHint Hint
		{
			get { return _hint; }
		}
	}

	//-------------------------------------------------------------------------
	public enum ResourceType
	{
		Template,
		Settings
	}

	//-------------------------------------------------------------------------
	[Serializable]
	public class SystemLogBookRecord
	{
	}

	//-------------------------------------------------------------------------
	public interface ISystemLogReader
	{
		SystemLogBookRecord[] Read(int max);
	}
}
