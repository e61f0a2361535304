/*
 * Adapts an IImage to the editable view. The image's fields are the view's objects, their Bounds
 * are what the view gets, and MoveSelection offsets each selected field and then raises Changed
 * once.
 */
using System;
using System.Collections;
using System.Drawing;

using GARMETEC.NGW.DocViewFramework;
using GARMETEC.NGW.Imagedatamodel;

namespace ImageDesignPackage
{
    /// <summary>
    /// An image as the document of an editable view: its fields are the view's objects.
    /// </summary>
    internal class ImageDocument : IEditableDocument
    {
        public ImageDocument(IImage image)
        {
            m_Image = image;
        }

        public event EventHandler Changed;

        public IEnumerable Objects
        {
            get { return m_Image.Fields; }
        }

        public Rectangle GetBounds(object obj)
        {
            return ((IField)obj).Bounds;
        }

        public void MoveSelection(SelectionList selection, Grid grid, Size delta)
        {
            foreach (ISelection item in selection)
            {
                // Every selected object must be an IField, or the cast throws.
                IField field = (IField)item.Object;
                Rectangle bounds = field.Bounds;
                // Rectangle is a struct, so the moved copy must be assigned back; for example,
                // (10,20) moved by (5,-3) gives (15,17).
                bounds.Offset(delta.Width, delta.Height);
                field.Bounds = bounds;
            }
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }

        private IImage m_Image;
    }
}
