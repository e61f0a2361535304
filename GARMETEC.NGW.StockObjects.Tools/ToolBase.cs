using System;
using System.Drawing;
using System.Windows.Forms;

using GARMETEC.NGW.DocViewFramework;

namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// Base class for a utility (or "tool") used to alter the view.
	/// </summary>
	public abstract class ToolBase
	{
		/// <summary>
		/// Get the cursor to use for the tool.
		/// </summary>
		/// <param name="control">Editor control that is capturing mouse events.</param>
		/// <returns>Cursor (default is the arrow cursor).</returns>
		public virtual Cursor GetCursor( IEditableView control, Point pt )
		{
			// Arrow cursor unless a subclass overrides; pt is ignored here.
			return Cursors.Default;
		}
		/// <summary>
    /// Gets or sets the view.
		/// </summary>
		protected IEditableView View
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
		/// Gets the Windows control for the view.
		/// </summary>
		protected Control Control
		{
			get
			{
				// Only valid while registered; after Unregister m_View is null and this throws
				// NullReferenceException.
				return m_View.Control;
			}
		}

		/// <summary>
		/// Activate the tool for the specified view.
		/// </summary>
		/// <param name="view">View the tool works on.</param>
		public virtual void Register( IEditableView view )
		{
			m_View		= view;
		}

		/// <summary>
		/// Deactivate the tool for the specified view.
		/// </summary>
		/// <param name="view">View the tool works on.</param>
		public virtual void Unregister( IEditableView view )
		{
			m_View	= null;
		}

		/// <summary>
		/// Gets whether or not the tool is active.
		/// </summary>
		public bool IsActive
		{
			get
			{
				// Active and registered are the same condition: a view is attached.
				return IsRegistered;
			}
		}

		/// <summary>
		/// Gets whether or not the tool has been registered to a control.
		/// </summary>
		public bool IsRegistered
		{
			get
			{
				return ( m_View != null );
			}
		}

		/// <summary>
		/// Fire a Complete event when the tool is done.
		/// </summary>
		public event EventHandler Completed;
		protected virtual void OnCompleted()
		{
			// Raising the event with no handlers attached does nothing.
			if ( Completed != null )
				Completed( this, EventArgs.Empty );
		}

		private IEditableView m_View;
	}
}
