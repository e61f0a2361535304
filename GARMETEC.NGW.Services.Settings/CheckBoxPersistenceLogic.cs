/*
 * Saves and restores a check box's CheckState under a single key; any other control yields an
 * empty dictionary and is left untouched on restore.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Windows.Forms;

namespace GARMETEC.NGW.Services.Settings
{
	public class CheckBoxPersistenceLogic : IControlPersister
	{
		public CheckBoxPersistenceLogic() {}

		public IDictionary GetPersistedProperties(Control control)
		{
			ListDictionary ld = new ListDictionary();

			CheckBox cb = control as CheckBox;
			if (cb == null)
				return ld;

			ld[CHECKBOX_CHECK_STATE] = cb.CheckState;

			return ld;
		}

		public void SetPersistedProperties(Control control, IDictionary props)
		{
			CheckBox cb = control as CheckBox;
			if (cb == null)
				return;

			// A missing entry or a value of another type is skipped, leaving the current state.
			if (props[CHECKBOX_CHECK_STATE] is CheckState)
				cb.CheckState = (CheckState)props[CHECKBOX_CHECK_STATE];
		}

		public string TypeName {
			get { return typeof(System.Windows.Forms.CheckBox).FullName; }
		}

		private const string CHECKBOX_CHECK_STATE = "CheckState";
	}
}
