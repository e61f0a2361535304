/*
 * Reports whether a type is marked browsable through BrowsableAttribute, caching the answer per
 * type under a lock so reflection runs once per type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace GARMETEC.Service.Devices.Nodes
{
	internal class BrowsableCache
	{
		private Dictionary<Type, Boolean> _cache = new Dictionary<Type, bool>();

		public bool IsBrowsable(Type type) 
		{
			lock (_cache)
			{
				bool browsable;
				if (!_cache.TryGetValue(type, out browsable))
				{
					browsable = GetIsBrowsable(type);
					_cache[type] = browsable;
				}
				return browsable;   
			}
		}

		private bool GetIsBrowsable(Type cmdType)
		{
			// Only attributes declared on the type itself count, since inherit is false. A type
			// with none is treated as browsable.
			object[] bas = cmdType.GetCustomAttributes(typeof (BrowsableAttribute), false);
			foreach(object attr in bas)
			{
                BrowsableAttribute ba = attr as BrowsableAttribute;
                if (ba != null) 
				{
					return ba.Browsable;
				}
			}
			return true;
		}
	}
}
