using System;
using System.Drawing;

using GARMETEC.NGW.DocViewFramework;

namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// Drag shape that resizes bounds along the edges given by its flags.
	/// </summary>
	public class DragResize : DragShape, IResizeShape
	{
		public DragResize( IDragShape shape, Rectangle bounds, ResizePoints flags )
		{
			m_shape	= shape;
			m_bounds	= bounds;
			m_flags	= flags;
		}

		/// <summary>
		/// Bounds stays Rectangle.Empty until set, so set it before drawing.
		/// </summary>
		public DragResize( IDragShape shape, ResizePoints flags )
		{
			m_shape	= shape;
			m_flags	= flags;
		}

		public ResizePoints Flags
		{
			get
			{
				return m_flags;
			}

			set
			{
				m_flags	= value;
			}
		}

		public Rectangle Bounds
		{
			get
			{
				return m_bounds;
			}

			set
			{
				m_bounds	= value;
			}
		}

		public override void Draw(Point initial, Point current)
		{
			// The inner shape receives the resized corners instead of the mouse points.
			TranslatePoints( ref initial, ref current );
			m_shape.Draw( initial, current );
		}

		private void TranslatePoints( ref Point initial, ref Point current )
		{
			// calc difference from initial offset
			Size delta = new Size( current.X - initial.X, current.Y - initial.Y );

			// calc initial drag rect.  Point indicates top left, size
			//  determines the opposite corner.
			Point ptNW		= m_bounds.Location;
			// ptNW is the top-left corner and ptSE the corner at Location + Size.
			Point ptSE	= new Point( ptNW.X + m_bounds.Size.Width, ptNW.Y + m_bounds.Size.Height);

			// Each flagged edge moves by the drag delta, and only that coordinate is snapped.
			// Bounds (100,100,50,40) with E and a drag of (12,5) give ptSE (162,140): X moved and
			// snapped, Y kept because S is not set. Flags combine, so N|W moves both top and left.
			if ( (m_flags & ResizePoints.N) == ResizePoints.N )
			{
				ptNW.Y	+=	delta.Height;
				Point ptBounds	= ApplyConstraints( ptNW );
				ptNW.Y			= ptBounds.Y;
			}

			if ( (m_flags & ResizePoints.S) == ResizePoints.S )
			{
				ptSE.Y	+=		delta.Height;
				Point ptBounds	= ApplyConstraints( ptSE );
				ptSE.Y			= ptBounds.Y;
			}

			if ( (m_flags & ResizePoints.W) == ResizePoints.W )
			{
				ptNW.X	+=	delta.Width;
				Point ptBounds	= ApplyConstraints( ptNW );
				ptNW.X			= ptBounds.X;
			}

			if ( (m_flags & ResizePoints.E) == ResizePoints.E )
			{
				ptSE.X	+=		delta.Width;
				Point ptBounds	= ApplyConstraints( ptSE );
				ptSE.X			= ptBounds.X;
			}

			initial	= ptNW;
			current	= ptSE;
		}

		private IDragShape m_shape;
		private Rectangle m_bounds	= Rectangle.Empty;
		private ResizePoints m_flags= ResizePoints.N;
	}
}
