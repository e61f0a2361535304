using System;
using System.Windows.Forms;

using GARMETEC.NGW.Services.Settings;

namespace SettingsExample
{
	/// <summary>
	/// A form whose layout (bounds, list and grid column widths, list view mode, expanded and
	/// selected tree nodes, check box) is kept in the user settings through SingleControlPersistence:
	/// change it, close the form, start again.
	/// </summary>
	public class ExampleForm : Form
	{
		public ExampleForm()
		{
			Name = "ExampleForm";
			Text = "Settings example";
			ClientSize = new System.Drawing.Size(490, 300);

			ListView list = new ListView { Name = "list", View = View.Details, Bounds = new System.Drawing.Rectangle(10, 10, 260, 120) };
			list.Columns.Add("Printer", 100);
			list.Columns.Add("State", 100);
			list.Items.Add(new ListViewItem(new string[] { "Line 1", "Online" }));

			TreeView tree = new TreeView { Name = "tree", HideSelection = false, Bounds = new System.Drawing.Rectangle(280, 10, 200, 120) };
			tree.Nodes.Add("Lines").Nodes.Add("Line 1").Nodes.Add("Printer A");
			tree.Nodes.Add("Jobs").Nodes.Add("Job 1");

			CheckBox check = new CheckBox { Name = "check", Text = "Show offline printers", Bounds = new System.Drawing.Rectangle(10, 140, 200, 24) };

			DataGridView grid = new DataGridView { Name = "grid", Bounds = new System.Drawing.Rectangle(10, 170, 470, 120) };
			grid.Columns.Add("Field", "Field");
			grid.Columns.Add("Value", "Value");

			Controls.AddRange(new Control[] { list, tree, check, grid });

			_persistence = new SingleControlPersistence(this, new Guid("6f1d7c52-3a4b-4e0e-9b8a-2d5c1e7f0a11"), true);
			_persistence.Load();
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			_persistence.Save();
			base.OnFormClosing(e);
		}

		private readonly SingleControlPersistence _persistence;

		[STAThread]
		static void Main()
		{
			Application.Run(new ExampleForm());
		}
	}
}
