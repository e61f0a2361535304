using System;
using System.Drawing;
using System.Windows.Forms;



namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// State machine context that forwards user input events to the current state.
	/// </summary>
	public class UserInputContext : GARMETEC.GenUtils.StateMachine.StateContextBase, IUserInputEvents
	{
		private GARMETEC.NGW.DocViewFramework.IEditableView m_view;
		private	Cursor			m_Cursor		= Cursors.Default;
		private	System.Drawing.Point m_mouseDown;

		/// <summary>
		/// Initializes a new instance of the <see cref="UserInputContext"/> class.
		/// </summary>
		/// <param name="view">View to receive user events.</param>
		public UserInputContext( GARMETEC.NGW.DocViewFramework.IEditableView view )
		{
			// View may be replaced later through the View property; Control always reads the
			// current one.
			m_view	= view;
		}

		///<summary>
		/// Initializes a new instance of the <see cref="UserInputContext"/> class.
		/// </summary>
		///<param name="view">The view.</param>
		///<param name="context">The original context if a nested context is being created.</param>
		public UserInputContext( GARMETEC.NGW.DocViewFramework.IEditableView view, GARMETEC.GenUtils.StateMachine.IContext context ) : base( context )
		{
			m_view	= view;
		}

		/// <summary>
		/// Forward MouseEnter message to state handlers.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		public virtual void OnMouseEnter( EventArgs e )
		{
			// Events that arrive while no state is current are dropped here and in every forwarder
			// below.
			if ( EventHandler != null )
				EventHandler.OnMouseEnter( e );
		}

		/// <summary>
		/// Forward MouseMove message to state handlers.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		public virtual void OnMouseMove( MouseEventArgs e )
		{
			if ( EventHandler != null )
				EventHandler.OnMouseMove( e );
		}

		/// <summary>
		/// Forward MouseWheel message to state handlers.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		public virtual void OnMouseWheel( MouseEventArgs e )
		{
			if ( EventHandler != null )
				EventHandler.OnMouseWheel( e );
		}

		/// <summary>
		/// Forward MouseHover message to state handlers.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		public virtual void OnMouseHover( EventArgs e )
		{
			if ( EventHandler != null )
				EventHandler.OnMouseHover( e );
		}

		/// <summary>
		/// Forward MouseDown message to state handlers.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		public virtual void OnMouseDown( MouseEventArgs e )
		{
			// Recorded in client coordinates before forwarding, so the current state can already
			// read MouseDown while it handles this same press.
			m_mouseDown = new System.Drawing.Point( e.X, e.Y );

			if ( EventHandler != null )
				EventHandler.OnMouseDown( e );
		}

		/// <summary>
		/// Forward MouseUp message to state handlers.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		public virtual void OnMouseUp( MouseEventArgs e )
		{
			if ( EventHandler != null )
				EventHandler.OnMouseUp( e );
		}

		/// <summary>
		/// Forward MouseLeave message to state handlers.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		public virtual void OnMouseLeave( EventArgs e )
		{
			if ( EventHandler != null )
				EventHandler.OnMouseLeave( e );
		}

		/// <summary>
		/// Forward KeyPress event to state handlers.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		public virtual void OnKeyPress( KeyPressEventArgs e )
		{
			if ( EventHandler != null )
				EventHandler.OnKeyPress( e );
		}

		/// <summary>
		/// Gets the Windows control for the viewer.
		/// </summary>
		public Control Control
		{
			get
			{
				// Throws NullReferenceException if View has been set to null.
				return m_view.Control;
			}
		}

		/// <summary>
		/// Gets or sets a reference to the current input view.
		/// </summary>
		public GARMETEC.NGW.DocViewFramework.IEditableView View
		{
			get
			{
				return m_view;
			}
			set
			{
				m_view = value;
			}
		}

		/// <summary>
		/// Gets or sets the cursor type to use while in this context.
		/// </summary>
		public Cursor Cursor
		{
			get
			{
				return m_Cursor;
			}
			set
			{
				m_Cursor = value;
			}
		}

		/// <summary>
		/// Gets or sets the MouseDown position recorded for this context.
		/// </summary>
		public System.Drawing.Point MouseDown
		{
			get
			{
				return m_mouseDown;
			}
			set
			{
				m_mouseDown	= value;
			}
		}

		/// <summary>
		/// Gets the UserInputContext from the StateMachine context.
		/// </summary>
		protected UserInputContext Context
		{
			get
			{
				// The base context must be a UserInputContext, or this cast throws
				// InvalidCastException.
				return (UserInputContext) base.Context;
			}
		}

		/// <summary>
		/// Get the context object to forward user input events to the current input context.
		/// </summary>
		private IUserInputEvents EventHandler
		{
			get
			{
				// Every state placed in this machine must implement IUserInputEvents, or this cast
				// throws on the first forwarded event. Null when no state is current, which makes
				// each forwarder a no-op.
				return ( CurrentState != null ) ? (IUserInputEvents) CurrentState : null;
			}
		}
	}
}
