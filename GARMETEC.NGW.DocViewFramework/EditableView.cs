/*
 * Shows an IEditableDocument's objects as labelled boxes and lets a pluggable tool edit them.
 * Bounds come from the document in HIMETRIC units and are scaled to client pixels only when
 * painting; HitTest and Select compare in HIMETRIC. The document's and the selection list's
 * Changed events both lead to OnContentChanged, which invalidates, so either kind of change
 * repaints the view. A tool set through Tool is registered, and after each Completed it is
 * unregistered and registered again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GARMETEC.NGW.DocViewFramework
{
	/// <summary>
	/// A control that shows an <see cref="IEditableDocument"/>'s objects as boxes, the selected
	/// ones marked, and lets a tool edit them.
	/// </summary>
	public class EditableView : UserControl, IEditableView
	{
		public EditableView()
		{
			m_SelectionList	= new SelectionList( this );
			// Selection changes must repaint too, since selected boxes are drawn differently.
			m_SelectionList.Changed	+= new EventHandler( OnContentChanged );
			BackColor		= Color.White;
			DoubleBuffered	= true;
		}

		public Control Control
		{
			get
			{
				return this;
			}
		}

		public bool ReadOnly
		{
			get
			{
				return m_ReadOnly;
			}

			set
			{
				m_ReadOnly	= value;
			}
		}

		/// <summary>
		/// Gets or sets the document shown, an <see cref="IEditableDocument"/>.
		/// </summary>
		public object Document
		{
			get
			{
				return m_Document;
			}

			set
			{
				// The old document is unhooked first, or its Changed events would still repaint
				// this view.
				if ( m_Document != null )
					m_Document.Changed	-= new EventHandler( OnContentChanged );
				m_Document	= (IEditableDocument) value;
				if ( m_Document != null )
					m_Document.Changed	+= new EventHandler( OnContentChanged );
				// Selected objects belong to the old document, so the list is emptied; its Changed
				// event repaints the view.
				m_SelectionList.Clear();
			}
		}

		public SelectionList SelectionList
		{
			get
			{
				return m_SelectionList;
			}
		}

		public Grid Grid
		{
			get
			{
				return m_Grid;
			}

			set
			{
				m_Grid	= value;
			}
		}

		/// <summary>
		/// Gets or sets the tool that handles the view's mouse input. It is registered again each
		/// time it completes a gesture, ready for the next one.
		/// </summary>
		public ITool Tool
		{
			get
			{
				return m_Tool;
			}

			set
			{
				if ( m_Tool != null )
				{
					m_Tool.Completed	-= new EventHandler( OnToolCompleted );
					m_Tool.Unregister( this );
				}
				m_Tool	= value;
				if ( m_Tool != null )
				{
					m_Tool.Register( this );
					m_Tool.Completed	+= new EventHandler( OnToolCompleted );
				}
			}
		}

		public object HitTest( Point ptHimetric )
		{
			object hit	= null;
			if ( m_Document != null )
			{
				foreach ( object obj in m_Document.Objects )
				{
					// There is no break: each containing object overwrites hit, so the last one in
					// Objects wins, which is the topmost in bottom-first order. Example: A then B
					// both contain the point gives B; none gives null.
					if ( m_Document.GetBounds( obj ).Contains( ptHimetric ) )
						hit	= obj;
				}
			}
			return hit;
		}

		public void Select( Rectangle rcHimetric, SelectOperations operation )
		{
			// Changed is held back while the list is rebuilt; setting SuspendEvents back to false
			// raises it once, so one area selection repaints once rather than per object.
			m_SelectionList.SuspendEvents	= true;
			if ( operation == SelectOperations.New || operation == SelectOperations.Replace )
				m_SelectionList.Clear();
			foreach ( object obj in m_Document.Objects )
			{
				// Only objects wholly inside the area count; a box that merely overlaps it is not
				// selected.
				if ( rcHimetric.Contains( m_Document.GetBounds( obj ) ) )
					m_SelectionList.Add( obj, ( operation == SelectOperations.Xor ) ? SelectOperations.Xor : SelectOperations.Add );
			}
			m_SelectionList.SuspendEvents	= false;
		}

		protected override void OnMouseMove( MouseEventArgs e )
		{
			base.OnMouseMove( e );
			if ( m_Tool != null )
				Cursor	= m_Tool.GetCursor( this, e.Location );
		}

		protected override void OnPaint( PaintEventArgs e )
		{
			base.OnPaint( e );
			if ( m_Document == null )
				return;
			foreach ( object obj in m_Document.Objects )
			{
				Rectangle box	= ViewUnitConverter.HimetricToClient( this, m_Document.GetBounds( obj ) );
				bool selected	= m_SelectionList.Contains( obj );
				if ( selected )
					e.Graphics.FillRectangle( Brushes.LightSkyBlue, box );
				e.Graphics.DrawRectangle( selected ? Pens.Blue : Pens.Black, box );
				e.Graphics.DrawString( obj.ToString(), Font, Brushes.Black, box );
			}
		}

		private void OnContentChanged( object sender, EventArgs e )
		{
			Invalidate();
		}

		private void OnToolCompleted( object sender, EventArgs e )
		{
			m_Tool.Unregister( this );
			m_Tool.Register( this );
		}

		private IEditableDocument m_Document;
		private SelectionList m_SelectionList;
		/// <summary>
		/// Default spacing is 500 × 500 HIMETRIC units, i.e. 5 mm, until another Grid is set.
		/// </summary>
		private Grid m_Grid	= new Grid( new Size( 500, 500 ) );
		private ITool m_Tool;
		private bool m_ReadOnly;
	}
}
