using System;
using System.Collections;
using System.Drawing;

namespace GARMETEC.NGW.DocViewFramework
{
	/// <summary>
	/// The objects selected in a view; enumerates <see cref="ISelection"/>. The object added last
	/// is the reference that moves are snapped by.
	/// </summary>
	public class SelectionList : IEnumerable
	{
		/// <param name="view">View whose document gives the bounds of the selected objects.</param>
		public SelectionList( IEditableView view )
		{
			m_View	= view;
		}

		public int Count
		{
			get
			{
				return m_Items.Count;
			}
		}

		/// <summary>
		/// Gets the reference selection, or null when nothing is selected.
		/// </summary>
		public ISelection Reference
		{
			get
			{
				return ( m_Items.Count > 0 ) ? (ISelection) m_Items[m_Items.Count - 1] : null;
			}
		}

		/// <summary>
		/// Gets or sets whether Changed is held back; setting it back to false raises Changed.
		/// </summary>
		public bool SuspendEvents
		{
			get
			{
				return m_Suspended;
			}

			set
			{
				m_Suspended	= value;
				OnChanged();
			}
		}

		/// <summary>
		/// Raised when the selection has changed.
		/// </summary>
		public event EventHandler Changed;

		public void Add( object obj, SelectOperations operation )
		{
			int index	= IndexOf( obj );
			switch ( operation )
			{
			case SelectOperations.New:
			case SelectOperations.Replace:
				m_Items.Clear();
				index	= -1;
				break;

			case SelectOperations.Xor:
				if ( index >= 0 )
				{
					Remove( obj );
					return;
				}
				break;
			}

			if ( index < 0 )
				m_Items.Add( new Selection( this, obj ) );
			OnChanged();
		}

		public void Remove( object obj )
		{
			int index	= IndexOf( obj );
			if ( index >= 0 )
				m_Items.RemoveAt( index );
			OnChanged();
		}

		public bool Contains( object obj )
		{
			return IndexOf( obj ) >= 0;
		}

		public void Clear()
		{
			m_Items.Clear();
			OnChanged();
		}

		public IEnumerator GetEnumerator()
		{
			return m_Items.GetEnumerator();
		}

		private int IndexOf( object obj )
		{
			for ( int i = 0; i < m_Items.Count; i++ )
			{
				if ( ((ISelection) m_Items[i]).Object == obj )
					return i;
			}
			return -1;
		}

		private void OnChanged()
		{
			if ( !m_Suspended && Changed != null )
				Changed( this, EventArgs.Empty );
		}

		/// <summary>
		/// A selected object; its bounds are read from the document each time.
		/// </summary>
		private class Selection : ISelection
		{
			public Selection( SelectionList list, object obj )
			{
				m_List		= list;
				m_Object	= obj;
			}

			public object Object
			{
				get
				{
					return m_Object;
				}
			}

			public Rectangle Bounds
			{
				get
				{
					return ((IEditableDocument) m_List.m_View.Document).GetBounds( m_Object );
				}
			}

			private SelectionList m_List;
			private object m_Object;
		}

		private IEditableView m_View;
		private ArrayList m_Items	= new ArrayList();
		private bool m_Suspended;
	}
}
