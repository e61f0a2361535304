/*
 * Saves a grid's column widths as an int array in column index order and restores them by
 * position; other controls give an empty dictionary.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Windows.Forms;

namespace GARMETEC.NGW.Services.Settings
{
	public class DataGridViewPersistenceLogic : IControlPersister
	{
		public DataGridViewPersistenceLogic() {}

		public IDictionary GetPersistedProperties(Control control)
		{
			ListDictionary ld = new ListDictionary();

			DataGridView dgv = control as DataGridView;
			if (dgv == null)
				return ld;

			// Example: three columns of 60, 80 and 120 pixels store {60, 80, 120}.
			int[] widths = new int[dgv.Columns.Count];
			for (int i = 0; i < dgv.Columns.Count; i++)
				widths[i] = dgv.Columns[i].Width;

			ld[DATAGRIDVIEW_COLUMN_WIDTHS] = widths;

			return ld;
		}

		public void SetPersistedProperties(Control control, IDictionary props)
		{
			DataGridView dgv = control as DataGridView;
			if (dgv == null)
				return;

			int[] widths = props[DATAGRIDVIEW_COLUMN_WIDTHS] as int[];
			if (widths == null)
				return;

			// Only columns present on both sides are restored.
			int minLength = Math.Min(widths.Length, dgv.Columns.Count);
			// Example: four stored widths on a three-column grid set columns 0 to 2 and drop the
			// fourth; two stored widths leave the third column as it is.
			for (int i = 0; i < minLength; i++)
				dgv.Columns[i].Width = widths[i];
		}

		public string TypeName {
			get { return typeof(System.Windows.Forms.DataGridView).FullName; }
		}

		private const string DATAGRIDVIEW_COLUMN_WIDTHS = "ColumnWidths";
	}
}
