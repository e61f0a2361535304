using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using GARMETEC.NGW.DocViewFramework;
using GARMETEC.NGW.Imagedatamodel;
using GARMETEC.NGW.Services.Settings;
using GARMETEC.NGW.StockObjects.Tools;

namespace ImageDesignPackage
{
    /// <summary>
    /// The design package: a main window with an editable view of the image named on the command
    /// line, whose fields are selected and moved with the select-or-move tool. The window's layout
    /// is kept in the user's settings.
    /// </summary>
    public class MainApp
    {
        public MainApp()
        {
        }

        /// <param name="args">The image's XML file.</param>
        public void Run(string[] args)
        {
            IImage image = IdmSerializer.ReadXml(null, File.ReadAllText(args[0]));

            EditableView view = new EditableView();
            view.Name = "ImageView";
            view.Dock = DockStyle.Fill;
            view.Document = new ImageDocument(image);
            view.Tool = new SelectOrMoveTool();

            Form form = new Form();
            form.Name = "MainForm";
            form.Text = "Netira - " + Path.GetFileName(args[0]);
            form.ClientSize = new Size(640, 420);
            form.Controls.Add(view);

            SingleControlPersistence layout = new SingleControlPersistence(form, LAYOUT_ID);
            layout.Load();
            form.FormClosing += delegate { layout.Save(); };

            Application.Run(form);
        }

        private static readonly Guid LAYOUT_ID = new Guid("0b5e2f64-7d1a-4c3e-9f27-5a86c1d4e913");
    }
}
