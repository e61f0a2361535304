/*
 * Drags a group of fixed shapes as one. Draw adds the mouse offset to the reference shape's
 * location, snaps the result with the constrainer, and passes the snapped offset to every added
 * shape. Draw needs both ReferenceShape and Constrainer set.
 */
using System;
using System.Drawing;
using System.Collections;

namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// Drag shape made of several fixed shapes moved together.
	/// </summary>
	public class DragComposite : IDragShape
	{
		public DragComposite()
		{}

		public void Draw(Point ptInitial, Point ptCurrent)
		{
			Point ptOrg	= ReferenceShape.Location;

			// calc difference from initial offset
			Size delta		= new Size( ptCurrent.X - ptInitial.X, ptCurrent.Y - ptInitial.Y );
			Point ptNew		= ptOrg + delta;
			Point ptBounds	= m_Constrainer.Apply( ptNew );
			// Example: reference at (10,10) dragged by (7,3) gives (17,13); if snapped to (20,10),
			// each shape moves by (10,0).
			Point ptDiff		= ptBounds - ((Size) ptOrg);

			foreach ( Object o in m_shapes )
			{
				// The cast holds because Add accepts only DragFixedShape.
				DragFixedShape shape	= (DragFixedShape) o;
				shape.Draw( ptDiff );
			}
		}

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

		public DragFixedShape ReferenceShape
		{
			get
			{
				return m_referenceShape;
			}

			set
			{
				m_referenceShape	= value;
			}
		}

		public void Add( DragFixedShape s )
		{
			m_shapes.Add( s );
		}

		private IShapeConstrainer m_Constrainer;
		private DragFixedShape		m_referenceShape;
		private ArrayList					m_shapes	= new ArrayList();
	}
}
