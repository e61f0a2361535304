/*
 * Saves and restores one control's state, and optionally that of its children, in the user
 * settings document as XML produced by DictionaryPersistence. A static registry maps full type
 * names to IControlPersister objects. A control's persister is the first one found walking from
 * its own type up through its base types, so a registered ListView handler wins over the general
 * Control one. Each control is stored at '/settings/{Name}_{id}', and each child path appends '_'
 * and the child's name.
 */
using System;
using System.Collections;

namespace GARMETEC.NGW.Services.Settings
{
	using System;
	using System.Collections;
	using System.Collections.Specialized;
	using System.Windows.Forms;

	public class SingleControlPersistence
	{
		static SingleControlPersistence()
		{
		    _persisters = new Hashtable();

		    AddPersister(new FormPersistenceLogic());
            AddPersister(new CheckBoxPersistenceLogic());
		    AddPersister(new ListViewPersistenceLogic());
		    AddPersister(new TreeViewPersistenceLogic());
		    AddPersister(new DataGridViewPersistenceLogic());
		    AddPersister(new ControlPersistenceLogic());
    }
		public SingleControlPersistence(Control control, Guid id)
			: this(control, id, false)
		{}

		private string _xmlPath = string.Empty;
		public SingleControlPersistence(Control control, Guid id, bool persistChildren)
		{
			_control = control;
			_persistChildren = persistChildren;

			// Name and id together keep separate instances of the same control apart in one
			// settings document.
			_xmlPath = string.Format("/settings/{0}_{1}", _control.Name, id);
		}

		public void Load()
		{
			// Any failure while loading is swallowed, so the control keeps its current state.
			try
			{
				LoadControl(_control, _xmlPath);
			}
			catch (Exception)
			{
			}
		}

		public void Save()
		{
			try
			{
				SaveControl(_control, _xmlPath);
			}
			catch (Exception)
			{
			}
		}

		public static void AddPersister(IControlPersister persister)
		{
			// Registering a second persister for the same type name replaces the first.
			lock (_persisters)
				_persisters[persister.TypeName] = persister;
		}

		private void LoadControl(Control control, string xmlPath)
		{
			IControlPersister persister = GetPersister(control);
			if (persister == null)
				return;

			string xml = SettingsManager.UserSettings.GetXML(xmlPath, string.Empty);
			// An empty result means nothing was stored at this path, so neither the control nor
			// its children are changed.
			if (xml.Length == 0)
				return;

			IDictionary props = new ListDictionary();
			DictionaryPersistence.SetXml(xml, ref props);

		    persister.SetPersistedProperties(control, props);

		    if (_persistChildren)
		    {
		        foreach (Control child in control.Controls)
		            LoadControl(child, xmlPath + "_" + child.Name);
		    }
		}

		private void SaveControl(Control control, string xmlPath)
		{
		    IControlPersister persister = GetPersister(control);
		    if (persister == null)
				return;

			IDictionary props = persister.GetPersistedProperties(control);

			string xml = DictionaryPersistence.GetXml(props);
			SettingsManager.UserSettings.SetXML(xmlPath, xml);

		    if (_persistChildren)
		    {
		        foreach (Control child in control.Controls)
		            SaveControl(child, xmlPath + "_" + child.Name);
		    }
		}

		private IControlPersister GetPersister(object extendee)
		{
			Control controlToExtend = extendee as Control;
			if (controlToExtend == null)
				return null;

			lock (_persisters)
			{
			    Type type;
			    for (type = controlToExtend.GetType(); type != null; type = type.BaseType)
			    {
			        IControlPersister persister = (IControlPersister)_persisters[type.FullName];
			        if (persister != null)
			            return persister;
			    }

			    return null;
			}
		}

		private Control _control;
		bool _persistChildren;
		private static Hashtable _persisters;
	}
}
