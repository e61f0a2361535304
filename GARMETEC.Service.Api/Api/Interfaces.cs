using System;
using System.Collections;
using System.Globalization;

namespace GARMETEC.Service.Api
{
	//-------------------------------------------------------------------------
	public interface IConfigurable
	{
		IDictionary Configuration { get; set; }
	}

	//-------------------------------------------------------------------------
	public interface IPublisher
	{
		string GetName(CultureInfo culture);
	}

	//-------------------------------------------------------------------------
	public interface IID
	{
		Guid ID { get; }
	}

	//-------------------------------------------------------------------------
	public interface IPlugIn : IID
	{
		string Name { get; }

		string URI { get; }
	}

	//-------------------------------------------------------------------------
	public interface IPlugInStatus
	{
	}

	//-------------------------------------------------------------------------
	public interface IPropertyContainer
	{
	}

	//-------------------------------------------------------------------------
	public interface IUserAccount
	{
	}

	//-------------------------------------------------------------------------
	public interface ISystemServiceContainer
	{
		object GetService(string name);
	}

	//-------------------------------------------------------------------------
	public interface ISecurityToken
	{
	}
}
