using System;
using System.Globalization;
using System.Resources;
using System.Runtime.Serialization;
using System.Threading;

namespace GARMETEC.LocalisationServices
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// The product's shared resource strings (Localisation/Strings.resx).
	/// </summary>
	public static class GlobalResourceManager
	{
		static readonly ResourceManager _resources =
			new ResourceManager("GARMETEC.LocalisationServices.Strings", typeof(GlobalResourceManager).Assembly);

		/// <summary>The key itself when there is no such string.</summary>
		public static string GetString(CultureInfo ci, string key)
		{
			return _resources.GetString(key, ci) ?? key;
		}

		/// <summary>In the current UI culture; a missing key throws when throwIfMissing is set.</summary>
		public static string GetString(string key, bool throwIfMissing)
		{
			string text = _resources.GetString(key, Thread.CurrentThread.CurrentUICulture);
			if (text == null && throwIfMissing)
				throw new MissingManifestResourceException(key);
			return text ?? key;
		}

		public static string Format(CultureInfo ci, string key, params object[] args)
		{
			return string.Format(ci, GetString(ci, key), args);
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Runs the thread in another culture until disposed.
	/// </summary>
	public sealed class CultureChanger : IDisposable
	{
		readonly CultureInfo _culture;
		readonly CultureInfo _uiCulture;

		public CultureChanger(CultureInfo culture)
		{
			_culture = Thread.CurrentThread.CurrentCulture;
			_uiCulture = Thread.CurrentThread.CurrentUICulture;
			if (culture != null)
			{
				Thread.CurrentThread.CurrentCulture = culture;
				Thread.CurrentThread.CurrentUICulture = culture;
			}
		}

		public void Dispose()
		{
			Thread.CurrentThread.CurrentCulture = _culture;
			Thread.CurrentThread.CurrentUICulture = _uiCulture;
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// An exception whose message is a global resource string.
	/// </summary>
	[Serializable]
	public class LocalisedException : Exception
	{
		public LocalisedException(string key, params object[] args)
			: base(GlobalResourceManager.Format(Thread.CurrentThread.CurrentUICulture, key, args))
		{
		}

		protected LocalisedException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
