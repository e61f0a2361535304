using System.Drawing;

namespace GARMETEC.GenUtils
{
	/// <summary>
	/// Helpers for drawing geometry.
	/// </summary>
	public sealed class GraphicUtils
	{
		private GraphicUtils()
		{
		}

		/// <summary>
		/// Gets the rectangle with the same corners and a width and height that are not negative.
		/// </summary>
		public static Rectangle Normalize( Rectangle rect )
		{
			return Rectangle.FromLTRB( System.Math.Min( rect.Left, rect.Right ), System.Math.Min( rect.Top, rect.Bottom ),
				System.Math.Max( rect.Left, rect.Right ), System.Math.Max( rect.Top, rect.Bottom ) );
		}
	}
}

namespace GARMETEC.GenUtils.Drawing
{
	/// <summary>
	/// HIMETRIC units (hundredths of a millimetre) and device pixels.
	/// </summary>
	public sealed class Himetric
	{
		private Himetric()
		{
		}

		/// <summary>
		/// HIMETRIC units in one inch.
		/// </summary>
		public const int PER_INCH = 2540;

		public static int FromPixels( int pixels, float dpi )
		{
			return (int) System.Math.Round( pixels * PER_INCH / dpi );
		}

		public static int ToPixels( int himetric, float dpi )
		{
			return (int) System.Math.Round( himetric * dpi / PER_INCH );
		}
	}
}
