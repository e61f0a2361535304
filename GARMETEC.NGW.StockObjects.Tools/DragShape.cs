using System.Drawing;
using System.Windows.Forms;

namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// Base class for drawing a shape that reflects the mouse position.
	/// </summary>
	public class DragShape : IDragShape
	{
		/// <summary>
		/// Draws the shape.
		/// </summary>
		/// <param name="ptInitial">Original mouse position.</param>
		/// <param name="ptCurrent">Current mouse position.</param>
		public virtual void Draw(Point ptInitial, Point ptCurrent)
		{
			// Both corners are inclusive, hence the +1: (5,5) to (8,9) is a 4x5 rectangle. A drag
			// up or left yields zero or negative sizes, passed on unchanged.
			Draw( new Rectangle( ptInitial, new Size( ptCurrent.X - ptInitial.X + 1, ptCurrent.Y - ptInitial.Y + 1 ) ) );
		}

		/// <summary>
		/// Gets or sets the constraint object used by the selection process.
		/// </summary>
		public IShapeConstrainer Constrainer
		{
			get
			{
				return m_Constrainer;
			}

			set
			{
				m_Constrainer	= value;
			}
		}

		/// <summary>
		/// Draws the area captured with the mouse.
		/// </summary>
		/// <param name="area">Area being selected.</param>
		public virtual void Draw( Rectangle area )
		{
		}

		/// <summary>
		/// Applies the constraint object to the point.
		/// </summary>
		/// <param name="point">Point to process.</param>
		/// <returns>Constrained version of point.</returns>
		protected Point ApplyConstraints( Point point )
		{
			// Without a constrainer the input is returned unchanged.
			return ( m_Constrainer != null ) ? m_Constrainer.Apply( point ) : point;
		}

		/// <summary>
		/// Applies the constraint object to the area.
		/// </summary>
		/// <param name="area">Area to process.</param>
		/// <returns>Constrained version of the area.</returns>
		protected Rectangle ApplyConstraints( Rectangle area )
		{
			return ( m_Constrainer != null ) ? m_Constrainer.Apply( area ) : area;
		}

		private IShapeConstrainer m_Constrainer;
	}
}
