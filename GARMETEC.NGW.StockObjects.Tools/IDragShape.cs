using System.Drawing;

namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// Summary description for IDragShape.
	/// </summary>
	public interface IDragShape
	{
        /// <summary>
        /// Method to be called to draw the user shape on the screen.
        /// </summary>
        /// <param name="ptInitial">The initial point where the left mouse button was depressed.</param>
        /// <param name="ptCurrent">The current point where the mouse cursor is located.</param>
        void Draw (Point ptInitial, Point ptCurrent);

		/// <summary>
		/// CreateSelectShape assigns a ShapeViewGrid for the view here, so the dragged outline is
		/// constrained while it is drawn.
		/// </summary>
		IShapeConstrainer Constrainer
		{
			get;
			set;
		}
	}
}
