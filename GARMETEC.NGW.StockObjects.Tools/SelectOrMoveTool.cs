using System.Drawing;
using System.Windows.Forms;

using GARMETEC.NGW.DocViewFramework;

namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// Summary description for SelectOrMoveTool
	/// </summary>
	public class SelectOrMoveTool : UserInputTool , ITool
	{
        public SelectOrMoveTool ()
		{
		}

        /// <summary>
        /// Template method... called by Activate() to create the appropriate
        /// finite state machine for this subclass.
        /// </summary>
        /// <returns></returns>
        protected override UserInputContext CreateFSM ()
        {
            return new SelectOrMoveToolFSM (View);
        }

		/// <summary>
		/// Shows SizeAll over any object an editable view reports as hit, which is the same cursor
		/// MovingSelection uses. Other controls and empty space fall back to the base cursor.
		/// </summary>
		protected override Cursor GetPreviewCursor (Control control, Point pt)
		{
			if (control is IEditableView)
			{
				IEditableView view = (IEditableView) control;

				Point ptHimetric = ViewUnitConverter.ClientToHimetric (view, pt);
				object hitObject = view.HitTest (ptHimetric);
				if (hitObject != null)
				{
					return Cursors.SizeAll;
				}
				else
				{
					return base.GetPreviewCursor (control, pt);
				}
			}

			return base.GetPreviewCursor (control, pt);
		}
    }
}
