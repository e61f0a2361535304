/*
 * Extends UserInputInfo with two string values, a programmatic property name and a type name. They
 * are kept as named entries in the inherited info object under fixed keys, so they travel wherever
 * that info object goes.
 */
using System.Reflection;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Devices;

namespace GARMETEC.Service.Control.MachineGroupSelectManager
{
	public class JobDataInputInfo : GARMETEC.Service.Api.Data.UserInputInfo
	{
		private const string KEY_PROGRAMMATIC_PROPERTY_NAME = "ProgrammaticPropertyName";
		private const string KEY_PROGRAMMATIC_PROPERTY_TYPE = "ProgrammaticPropertyType";


		public JobDataInputInfo() : base()
		{

		}
		/// <summary>
		/// Wraps an existing InputInfo, so properties already stored under these keys can be read
		/// back.
		/// </summary>
		public JobDataInputInfo(GARMETEC.Service.Api.Data.InputInfo info)
			: base(info)
		{

		}
		public string ProgrammaticPropertyName
		{
			get
			{
				return info.GetProperty(KEY_PROGRAMMATIC_PROPERTY_NAME);
			}
			set
			{
				info.SetProperty(KEY_PROGRAMMATIC_PROPERTY_NAME, value);
			}
		}
		/// <summary>
		/// The type is held only as its name string. Nothing here resolves it to an actual type.
		/// </summary>
		public string ProgrammaticPropertyTypeName
		{
			get
			{
				return info.GetProperty(KEY_PROGRAMMATIC_PROPERTY_TYPE);
			}
			set
			{
				info.SetProperty(KEY_PROGRAMMATIC_PROPERTY_TYPE, value);
			}
		}
	}
}
