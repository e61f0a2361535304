/*
 * Tests the settings services against files in a private temporary config folder. It covers a
 * settings document saved and reopened per application and user, recovery of a damaged file from
 * numbered earlier copies, and the XML round trip of typed dictionary values. It also covers
 * saving and loading a form's control layout, choosing a persister by base type, and the settings
 * manager's user document. Each test uses a fresh random application name or Guid, so the tests'
 * files do not meet.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using GARMETEC.NGW.Services.Settings;
using GARMETEC.Service.Api;
using Xunit;

namespace Tests
{
	public class SettingsTests
	{
		// The settings folder follows the per-user application data folder, which Mono takes from
		// XDG_CONFIG_HOME: the tests keep it in a folder of their own.
		static readonly string Folder = UseTempConfigHome();

		/// <summary>
		/// Called from the static field initializer, so the variable is set before any test of this
		/// class creates a settings object.
		/// </summary>
		static string UseTempConfigHome()
		{
			string home = Path.Combine(Path.GetTempPath(), "settings-tests-" + Path.GetRandomFileName());
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
			return Path.Combine(home, "GARMETEC");
		}

		static string NewApplication()
		{
			// A random file name has a dot before its three-letter extension; dropping it leaves
			// app followed by eleven letters and digits.
			return "app" + Path.GetRandomFileName().Replace(".", "");
		}

		[Fact]
		public void DocumentKeepsValuesAndFragmentsAcrossSaveAndOpen()
		{
			string app = NewApplication();
			SettingsDocumentImpl doc = new SettingsDocumentImpl();
			// Opening without the extra argument fails with an IOException or a subtype while no
			// file exists yet; with true, the same open succeeds.
			Assert.ThrowsAny<IOException>(() => doc.Open(app, "u1"));
			doc.Open(app, "u1", true);
			doc.SetValue("/settings/printer/name", "Line 1");
			doc.SetXML("/settings/layout", "<grid a=\"1\"><c/></grid>");
			// Setting XML at the same path again replaces the earlier fragment, as the reread
			// shows only a="2" and no child element.
			doc.SetXML("/settings/layout", "<grid a=\"2\"/>");
			doc.SetValue("/settings/old", "x");
			doc.Remove("/settings/old");
			doc.Save(app, "u1");
			// Files are named settings, then the application, then the user, then xml, joined by
			// dots.
			Assert.True(File.Exists(Path.Combine(Folder, "settings." + app + ".u1.xml")));

			ISettingsDocument read = new SettingsDocumentImpl();
			read.Open(app, "u1");
			Assert.Equal("Line 1", read.GetValue("/settings/printer/name", null));
			// The fragment comes back re-serialized, with a space before the self-closing slash.
			Assert.Equal("<grid a=\"2\" />", read.GetXML("/settings/layout", null));
			// A removed value is absent after saving, so the given default is returned.
			Assert.Equal("none", read.GetValue("/settings/old", "none"));
		}

		[Fact]
		public void DamagedFileIsRecoveredFromTheMostRecentGoodRevision()
		{
			string app = NewApplication();
			string file = Path.Combine(Folder, "settings." + app + ".u1.xml");
			SettingsDocumentImpl doc = new SettingsDocumentImpl();
			doc.Open(app, "u1", true);
			foreach (string v in new string[] { "v1", "v2", "v3" })
			{
				doc.SetValue("/settings/v", v);
				doc.Save(app, "u1");
			}
			// After three saves the main file is made into broken XML and the .1 copy is emptied.
			File.WriteAllText(file, "<settings><v>");
			File.WriteAllText(file + ".1", "");

			SettingsDocumentImpl read = new SettingsDocumentImpl();
			Assert.Throws<XmlException>(() => read.Open(app, "u1"));
			// Recover passes over the broken main file and the empty .1 copy and takes v1 from the
			// .2 copy.
			Assert.True(read.Recover(app, "u1"));
			Assert.Equal("v1", read.GetValue("/settings/v", null));

			// With .2 gone no usable copy is left, so Recover returns false and the document stays
			// closed.
			File.Delete(file + ".2");
			Assert.False(read.Recover(app, "u1"));
			Assert.False(read.IsOpen);
		}

		[Fact]
		public void TypedValuesSurviveTheRoundTrip()
		{
			// The values cover an int array, an enum, a string array with a backslash, an empty
			// string, a Rectangle and null; each must come back with its type and value, and the
			// null key must still be present.
			IDictionary values = new ListDictionary();
			values["widths"] = new int[] { 60, 120 };
			values["view"] = View.Tile;
			values["nodes"] = new string[] { "Lines", "Lines\\Line 1" };
			values["name"] = "";
			values["bounds"] = new Rectangle(1, 2, 3, 4);
			values["none"] = null;

			IDictionary back = new ListDictionary();
			DictionaryPersistence.SetXml(DictionaryPersistence.GetXml(values), ref back);

			Assert.Equal(new int[] { 60, 120 }, back["widths"]);
			Assert.Equal(View.Tile, back["view"]);
			Assert.Equal(new string[] { "Lines", "Lines\\Line 1" }, back["nodes"]);
			Assert.Equal("", back["name"]);
			Assert.Equal(new Rectangle(1, 2, 3, 4), back["bounds"]);
			Assert.True(back.Contains("none") && back["none"] == null);

			// SetXml fills a null target with a new dictionary instead of leaving it null, so
			// Assert.Empty gets a real, empty one.
			IDictionary empty = null;
			DictionaryPersistence.SetXml(DictionaryPersistence.GetXml(new ListDictionary()), ref empty);
			Assert.Empty(empty);
		}

		/// <summary>
		/// Holds one control of each persisted kind inside a plain panel, with two list columns,
		/// two grid columns and a three-level tree.
		/// </summary>
		class LayoutForm : Form
		{
			public readonly ListView List = new ListView { Name = "list", View = View.Details };
			public readonly TreeView Tree = new TreeView { Name = "tree" };
			public readonly CheckBox Check = new CheckBox { Name = "check" };
			public readonly DataGridView Grid = new DataGridView { Name = "grid" };

			public LayoutForm()
			{
				Name = "layout";
				List.Columns.Add("a", 50);
				List.Columns.Add("b", 50);
				Tree.Nodes.Add("Lines").Nodes.Add("Line 1").Nodes.Add("Printer A");
				Tree.Nodes.Add("Jobs");
				Grid.Columns.Add("f", "f");
				Grid.Columns.Add("v", "v");
				// A plain panel has no persister of its own; its children are still reached.
				Panel panel = new Panel { Name = "panel" };
				panel.Controls.AddRange(new Control[] { List, Tree, Check, Grid });
				Controls.Add(panel);
			}
		}

		[Fact]
		public void ControlLayoutIsSavedAndLoadedWithItsChildren()
		{
			// A new Guid keeps this layout apart from anything saved by other tests.
			Guid id = Guid.NewGuid();
			using (LayoutForm form = new LayoutForm())
			{
				form.Bounds = new Rectangle(40, 50, 420, 330);
				form.List.Columns[1].Width = 140;
				form.List.View = View.List;
				form.Tree.Nodes[0].Nodes[0].Expand();
				form.Tree.SelectedNode = form.Tree.Nodes[0].Nodes[0].Nodes[0];
				form.Check.CheckState = CheckState.Checked;
				form.Grid.Columns[0].Width = 170;
				new SingleControlPersistence(form, id, true).Save();
			}

			// A fresh form starts from the constructor's defaults, so each check below can pass
			// only through what Load restored.
			using (LayoutForm form = new LayoutForm())
			{
				new SingleControlPersistence(form, id, true).Load();
				Assert.Equal(new Rectangle(40, 50, 420, 330), form.Bounds);
				Assert.Equal(140, form.List.Columns[1].Width);
				Assert.Equal(View.List, form.List.View);
				Assert.True(form.Tree.Nodes[0].Nodes[0].IsExpanded);
				// The Jobs node was never expanded and must stay collapsed.
				Assert.False(form.Tree.Nodes[1].IsExpanded);
				// The selected node is checked by its full path through the tree.
				Assert.Equal("Lines\\Line 1\\Printer A", form.Tree.SelectedNode.FullPath);
				Assert.Equal(CheckState.Checked, form.Check.CheckState);
				Assert.Equal(170, form.Grid.Columns[0].Width);
			}
		}

		/// <summary>
		/// Adds nothing to CheckBox; its state is still expected to be saved and restored the way a
		/// CheckBox's is.
		/// </summary>
		class DerivedCheckBox : CheckBox
		{
		}

		[Fact]
		public void PersisterIsChosenByTheNearestBaseType()
		{
			Guid id = Guid.NewGuid();
			Form form = new Form { Name = "f" };
			DerivedCheckBox check = new DerivedCheckBox { Name = "check", ThreeState = true, CheckState = CheckState.Indeterminate };
			form.Controls.Add(check);
			new SingleControlPersistence(form, id, true).Save();

			// The state is changed after saving, so only Load can bring Indeterminate back.
			check.CheckState = CheckState.Unchecked;
			new SingleControlPersistence(form, id, true).Load();
			Assert.Equal(CheckState.Indeterminate, check.CheckState);
		}

		[Fact]
		public void SettingsManagerServiceGivesTheUserSettings()
		{
			// Created as the plug-in type provider creates it for "SystemService.Settings".
			ISettingsManager manager = (ISettingsManager)Activator.CreateInstance(typeof(SettingsManager));
			Guid id = Guid.NewGuid();
			CheckBox check = new CheckBox { Name = "check", Checked = true };
			// Saved without the extra true argument, and expected in the manager's user settings.
			new SingleControlPersistence(check, id).Save();

			Assert.True(manager.UserSettings.IsOpen);
			// The data is expected under /settings/ followed by the control name, an underscore
			// and the Guid, as XML that contains Checked.
			Assert.Contains("Checked", manager.UserSettings.GetXML("/settings/check_" + id, ""));
		}
	}
}
