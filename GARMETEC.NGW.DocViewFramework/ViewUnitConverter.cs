/*
 * Static conversions between a view's pixels and its document's HIMETRIC units. Each call reads
 * the control's horizontal DPI through a freshly created Graphics and uses it for both axes.
 * Screen coordinates pass through the control's PointToClient or PointToScreen, and rectangles are
 * converted corner by corner.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GARMETEC.GenUtils.Drawing;

namespace GARMETEC.NGW.DocViewFramework
{
	/// <summary>
	/// Converts between a view's client and screen pixels and its document's HIMETRIC units; the
	/// document's origin is the top left of the view's client area.
	/// </summary>
	public sealed class ViewUnitConverter
	{
		/// <summary>
		/// Only static members; no instance is made.
		/// </summary>
		private ViewUnitConverter()
		{
		}

		public static Point ClientToHimetric( IEditableView view, Point pt )
		{
			float dpi	= Dpi( view );
			return new Point( Himetric.FromPixels( pt.X, dpi ), Himetric.FromPixels( pt.Y, dpi ) );
		}

		public static Point HimetricToClient( IEditableView view, Point pt )
		{
			float dpi	= Dpi( view );
			return new Point( Himetric.ToPixels( pt.X, dpi ), Himetric.ToPixels( pt.Y, dpi ) );
		}

		public static Rectangle HimetricToClient( IEditableView view, Rectangle rect )
		{
			Point topLeft		= HimetricToClient( view, rect.Location );
			// Converting the far corner rather than the size puts each edge where the
			// corresponding point would land.
			Point bottomRight	= HimetricToClient( view, new Point( rect.Right, rect.Bottom ) );
			return Rectangle.FromLTRB( topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y );
		}

		public static Point ScreenToHimetric( IEditableView view, Point pt )
		{
			return ClientToHimetric( view, view.Control.PointToClient( pt ) );
		}

		public static Rectangle ScreenToHimetric( IEditableView view, Rectangle rect )
		{
			Point topLeft		= ScreenToHimetric( view, rect.Location );
			Point bottomRight	= ScreenToHimetric( view, new Point( rect.Right, rect.Bottom ) );
			return Rectangle.FromLTRB( topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y );
		}

		public static Point HimetricToScreen( IEditableView view, Point pt )
		{
			return view.Control.PointToScreen( HimetricToClient( view, pt ) );
		}

		public static Rectangle HimetricToScreen( IEditableView view, Rectangle rect )
		{
			return view.Control.RectangleToScreen( HimetricToClient( view, rect ) );
		}

		/// <summary>
		/// Converts a distance in pixels.
		/// </summary>
		public static Size DeltaToHimetric( IEditableView view, Size delta )
		{
			// The size is taken as a point from the client origin, so each component is scaled the
			// way a position is.
			Point pt	= ClientToHimetric( view, new Point( delta ) );
			return new Size( pt );
		}

		/// <summary>
		/// Gets the cursor for dragging the given edges.
		/// </summary>
		public static Cursor GetCursor( IEditableView view, ResizePoints points )
		{
			bool vertical	= ( points & ( ResizePoints.N | ResizePoints.S ) ) != 0;
			bool horizontal	= ( points & ( ResizePoints.E | ResizePoints.W ) ) != 0;
			if ( vertical && horizontal )
			{
				// Only N|W and S|E count as falling diagonals; N|E, S|W or any mix of three or
				// four edges, such as N|S|E, gets SizeNESW.
				bool falling	= points == ( ResizePoints.N | ResizePoints.W ) || points == ( ResizePoints.S | ResizePoints.E );
				return falling ? Cursors.SizeNWSE : Cursors.SizeNESW;
			}
			if ( vertical )
				return Cursors.SizeNS;
			if ( horizontal )
				return Cursors.SizeWE;
			// None gives the default arrow.
			return Cursors.Default;
		}

		private static float Dpi( IEditableView view )
		{
			// The Graphics is created and disposed on every conversion, so the DPI is read anew
			// each time.
			using ( Graphics g = view.Control.CreateGraphics() )
				return g.DpiX;
		}
	}
}
