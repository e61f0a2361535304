using System;
using System.Drawing;

namespace GARMETEC.NGW.DocViewFramework
{
	/// <summary>
	/// The grid that positions are snapped to, in HIMETRIC units.
	/// </summary>
	public class Grid
	{
		public Grid( Size spacing )
		{
			m_Spacing	= spacing;
		}

		/// <summary>
		/// Gets or sets the distance between grid lines.
		/// </summary>
		public Size Spacing
		{
			get
			{
				return m_Spacing;
			}

			set
			{
				m_Spacing	= value;
			}
		}

		/// <summary>
		/// Gets the grid point nearest to the point.
		/// </summary>
		public Point Snap( Point pt )
		{
			return new Point( Snap( pt.X, m_Spacing.Width ), Snap( pt.Y, m_Spacing.Height ) );
		}

		private static int Snap( int value, int spacing )
		{
			return ( spacing > 0 ) ? (int) Math.Round( (double) value / spacing, MidpointRounding.AwayFromZero ) * spacing : value;
		}

		private Size m_Spacing;
	}
}
