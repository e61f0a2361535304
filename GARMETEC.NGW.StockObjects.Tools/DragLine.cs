using System.Drawing;
using System.Windows.Forms;

namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// Class to handle drawing a line that reflects the mouse position.
	/// </summary>
	public class DragLine : DragShape
	{
		public override void Draw(Rectangle area)
		{
			area	= ApplyConstraints( area );
			// Runs from the top-left to (Right, Bottom); after the +1 sizing in DragShape.Draw
			// that is one pixel past the current point on each axis.
			ControlPaint.DrawReversibleLine( area.Location, new Point(area.Right, area.Bottom), Color.Black );
		}
	}
}
