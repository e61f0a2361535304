using System;
using System.Windows.Forms;

using GARMETEC.GenUtils.StateMachine;

namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// Base state for user input state machines.
	/// </summary>
	public class UserInputState : StateBase, IUserInputEvents
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="UserInputState"/> class.
		/// </summary>
		/// <param name="context">Context for the state machine.</param>
		public UserInputState( IContext context ) : base( context )
		{
		}

		/// <summary>
		/// Override to receive MouseEnter events.
		/// </summary>
		/// <param name="e">Event Arguments.</param>
		public virtual void OnMouseEnter( EventArgs e )
		{}

		/// <summary>
		/// Override to receive MouseHover events.
		/// </summary>
		/// <param name="e">Event Arguments.</param>
		public virtual void OnMouseHover( EventArgs e )
		{}

		/// <summary>
		/// Override to receive MouseMove events.
		/// </summary>
		/// <param name="e">Event Arguments.</param>
		public virtual void OnMouseMove( MouseEventArgs e )
		{}

		/// <summary>
		/// Override to receive MouseWheel events.
		/// </summary>
		/// <param name="e">Event Arguments.</param>
		public virtual void OnMouseWheel( MouseEventArgs e )
		{}

		/// <summary>
		/// Override to receive MouseDown events.
		/// </summary>
		/// <param name="e">Event Arguments.</param>
		public virtual void OnMouseDown( MouseEventArgs e )
		{}

		/// <summary>
		/// Override to receive MouseUp events.
		/// </summary>
		/// <param name="e">Event Arguments.</param>
		public virtual void OnMouseUp( MouseEventArgs e )
		{}

		/// <summary>
		/// Override to receive MouseLeave events.
		/// </summary>
		/// <param name="e">Event Arguments.</param>
		public virtual void OnMouseLeave( EventArgs e )
		{}

		public virtual void OnKeyPress( KeyPressEventArgs e )
		{
			// KeyChar 27 is Escape. Overrides must call this base method to keep Escape
			// cancelling.
			if ( e.KeyChar == 27 )	// ESCAPE
			{
				OnCancel();
			}
		}

		/// <summary>
		/// Called on Escape; does nothing unless a state overrides it.
		/// </summary>
		public virtual void OnCancel()
		{}

		/// <summary>
		/// Gets the Windows control for the viewer.
		/// </summary>
		protected Control Control
		{
			get
			{
				return Context.Control;
			}
		}

		/// <summary>
		/// Gets the user input context object for the state machine.
		/// </summary>
		protected UserInputContext Context
		{
			get
			{
				// The machine must be driven by a UserInputContext, or this cast throws
				// InvalidCastException; Control depends on it as well.
				return (UserInputContext) base.Context;
			}
		}

	}
}
