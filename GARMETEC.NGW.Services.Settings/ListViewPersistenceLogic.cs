/*
 * Saves and restores a ListView's column widths and view mode as a dictionary keyed by
 * 'ColumnWidths' and 'View'. SingleControlPersistence registers this persister under TypeName. A
 * control that is not a ListView gives an empty dictionary on save and is left untouched on
 * restore.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Windows.Forms;

namespace GARMETEC.NGW.Services.Settings
{
	public class ListViewPersistenceLogic : IControlPersister
	{
		public ListViewPersistenceLogic() {}

		public IDictionary GetPersistedProperties(Control control)
		{
			ListDictionary ld = new ListDictionary();
			
			if (control == null)
				return ld;

			ListView lv = control as ListView;
			if (lv == null)
				return ld;

			int[] widths = new int[lv.Columns.Count];
			for(int i=0; i<lv.Columns.Count; i++)
				widths[i] = lv.Columns[i].Width;

			ld[LISTVIEW_COLUMN_WIDTHS] = widths;
			ld[LISTVIEW_VIEW] = lv.View;

			return ld;
		}

		public void SetPersistedProperties(Control control, IDictionary props)
		{
			if (control == null)
				return;

			ListView lv = control as ListView;
			if (lv == null)
				return;
			
			// Without a widths array nothing is restored, not even the view.
			int[] widths = props[LISTVIEW_COLUMN_WIDTHS] as int[];
			if (widths == null)
				return;

			lv.BeginUpdate();
			
			try
			{
				// Only columns present in both are set: 5 saved widths on a 3-column list set
				// columns 0 to 2, and 2 saved widths on a 3-column list leave column 2 as it is.
				int minLength = Math.Min(widths.Length, lv.Columns.Count);
				for(int i=0; i<minLength; i++)
					lv.Columns[i].Width = widths[i];

				if (props.Contains(LISTVIEW_VIEW))
				{
					lv.View = (View)props[LISTVIEW_VIEW];
				}
			}
			finally
			{
				lv.EndUpdate();
			}
		}

		public string TypeName {
			get { return typeof(System.Windows.Forms.ListView).FullName; }
		}

		private const string LISTVIEW_COLUMN_WIDTHS = "ColumnWidths";
		private const string LISTVIEW_VIEW = "View";
	}
}
