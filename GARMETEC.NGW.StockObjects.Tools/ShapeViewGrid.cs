using System.Drawing;
using System.Windows.Forms;

using GARMETEC.NGW.DocViewFramework;

namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// Constrains shapes to the grid of a view.
	/// </summary>
	public class ShapeViewGrid : IShapeConstrainer
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ShapeViewGrid"/> class.
		/// </summary>
		/// <param name="view">View whose grid is applied.</param>
		public ShapeViewGrid( IEditableView view )
		{
			m_View		= view;
			m_Apply		= true;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ShapeViewGrid"/> class.
		/// </summary>
		/// <param name="view">View whose grid is applied.</param>
		/// <param name="enable">True to enable the constrainer by default.</param>
		public ShapeViewGrid( IEditableView view, bool enable )
		{
			m_View		= view;
			m_Apply		= enable;
		}

		public Point Apply( Point point )
		{
			if ( !CanApply )
				return point;

			// Input and output are screen coordinates; snapping is done in HIMETRIC units against
			// the view's grid.
			point	= ViewUnitConverter.ScreenToHimetric( View, point );
			point = View.Grid.Snap( point );
			return ViewUnitConverter.HimetricToScreen( View, point );
		}

		public Rectangle Apply( Rectangle area )
		{
			if ( !CanApply )
				return area;

			Point ptInitial	= Apply( area.Location );
			// Both corners are snapped separately (the end corner is one before Right and Bottom), then
			// rebuilt with the same inclusive +1 sizing used by DragShape.
			Point ptCurrent = Apply( new Point( area.Right - 1, area.Bottom - 1 ) );

			return new Rectangle( ptInitial, new Size( ptCurrent.X - ptInitial.X + 1, ptCurrent.Y - ptInitial.Y + 1 ) );
		}

		/// <summary>
		/// Gets or sets the view constrainer applies to.
		/// </summary>
		public IEditableView View
		{
			get
			{
				return m_View;
			}

			set
			{
				m_View	= value;
			}
		}

		/// <summary>
		/// Gets or sets whether the view should apply constraints.
		/// </summary>
		public bool CanApply
		{
			get
			{
				// Reads false whenever there is no view or grid, even after being set to true;
				// Apply then returns its input unchanged.
				return m_Apply && View != null && View.Grid != null;
			}

			set
			{
				m_Apply	= value;
			}
		}

		private IEditableView m_View;
		private bool m_Apply = true;
	}
}
