/*
 * Saves a form's normal-state bounds and its window state and restores them, so the form reopens
 * where and how it was left; other controls give an empty dictionary.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Drawing;
using System.Windows.Forms;

namespace GARMETEC.NGW.Services.Settings
{
	public class FormPersistenceLogic : IControlPersister
	{
		public FormPersistenceLogic() {}

		public IDictionary GetPersistedProperties(Control control)
		{
			ListDictionary ld = new ListDictionary();

			Form form = control as Form;
			if (form == null)
				return ld;

			// A maximised or minimised form keeps the bounds it returns to; it reopens normal
			// rather than minimised.
			ld[FORM_BOUNDS] = (form.WindowState == FormWindowState.Normal) ? form.Bounds : form.RestoreBounds;
			ld[FORM_WINDOW_STATE] = (form.WindowState == FormWindowState.Minimized) ? FormWindowState.Normal : form.WindowState;

			return ld;
		}

		public void SetPersistedProperties(Control control, IDictionary props)
		{
			Form form = control as Form;
			if (form == null)
				return;

			if (props[FORM_BOUNDS] is Rectangle)
			{
				// Manual start position makes the form use the stored location instead of a
				// default placement.
				form.StartPosition = FormStartPosition.Manual;
				form.Bounds = (Rectangle)props[FORM_BOUNDS];
			}

			// The state is applied after the bounds, so a maximised form comes back maximised with
			// the stored bounds to restore to.
			if (props[FORM_WINDOW_STATE] is FormWindowState)
				form.WindowState = (FormWindowState)props[FORM_WINDOW_STATE];
		}

		public string TypeName {
			get { return typeof(System.Windows.Forms.Form).FullName; }
		}

		private const string FORM_BOUNDS = "Bounds";
		private const string FORM_WINDOW_STATE = "WindowState";
	}
}
