using System.Drawing;
using System.Windows.Forms;

namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// Class to handle drawing a marquee that reflects the mouse position.
	/// </summary>
	public class DragRect : DragShape
	{
		/// <summary>
		/// Draws the area captured with the mouse.
		/// </summary>
		/// <param name="area">Area being selected.</param>
		public override void Draw(Rectangle area)
		{
			area	= ApplyConstraints( area );
			// Reversible frames are drawn in screen coordinates and erased by drawing the same
			// rectangle again, so the constraint must give the same result on both calls.
			ControlPaint.DrawReversibleFrame( area, Color.Black, FrameStyle.Thick );
		}
	}
}
