using System.Drawing;

namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// Drag shape of a fixed size that is moved by an offset.
	/// </summary>
	public class DragFixedShape : DragRect
	{
		public DragFixedShape( Rectangle area )
		{
			m_area	= area;

			// A zero height or width is raised to 1 so the outline spans at least one pixel;
			// negative sizes are kept.
			if ( m_area.Height == 0 )
				m_area.Height	= 1;
			if ( m_area.Width == 0 )
				m_area.Width	= 1;
		}

		public void Draw( Point delta )
		{
			Rectangle area	= m_area;
			area.Offset( delta );
			// Only the location is snapped, so the shape keeps its size while it moves.
			area.Location	= ApplyConstraints( area.Location );
			Draw( area );
		}

		/// <summary>
		/// Gets the location of the drag shape.
		/// </summary>
		public Point Location
		{
			get
			{
				// The stored area never moves; this is the position before any drag offset.
				return m_area.Location;
			}
		}

		private Rectangle m_area = Rectangle.Empty;
	}
}
