using System;

namespace GARMETEC.GenUtils.StateMachine
{
	/// <summary>
	/// Raised once when a state machine has terminated.
	/// </summary>
	public delegate void TerminationHandler();

	/// <summary>
	/// A state machine as its states see it.
	/// </summary>
	public interface IContext
	{
		/// <summary>
		/// Makes the state current and enters it.
		/// </summary>
		void ChangeState( StateBase state );

		/// <summary>
		/// Ends this machine.
		/// </summary>
		void Terminate();
	}

	/// <summary>
	/// A state of a state machine.
	/// </summary>
	public class StateBase
	{
		public StateBase( IContext context )
		{
			m_Context	= context;
		}

		/// <summary>
		/// Gets the machine that owns this state (null for a machine that is not a state of another).
		/// </summary>
		public IContext Context
		{
			get
			{
				return m_Context;
			}
		}

		/// <summary>
		/// Called when the state becomes current through ChangeState.
		/// </summary>
		public virtual void OnEnter()
		{
		}

		/// <summary>
		/// Moves the owning machine to another state.
		/// </summary>
		protected void ChangeState( StateBase state )
		{
			m_Context.ChangeState( state );
		}

		/// <summary>
		/// Ends the machine that owns this state.
		/// </summary>
		public virtual void Terminate()
		{
			m_Context.Terminate();
		}

		private IContext m_Context;
	}

	/// <summary>
	/// A state machine. It is itself a state, so a machine can run as one state of another:
	/// inside it, Context is the outer machine and Terminate() ends the outer machine.
	/// </summary>
	public class StateContextBase : StateBase, IContext
	{
		public StateContextBase() : base( null )
		{
		}

		/// <param name="context">Machine this one runs in as a state.</param>
		public StateContextBase( IContext context ) : base( context )
		{
		}

		public StateBase CurrentState
		{
			get
			{
				return m_CurrentState;
			}

			set
			{
				m_CurrentState	= value;
			}
		}

		public event TerminationHandler Completed;

		/// <summary>
		/// Ends the machine this one runs in, or this machine when it runs on its own.
		/// </summary>
		public override void Terminate()
		{
			if ( Context != null )
				base.Terminate();
			else
				End();
		}

		/// <summary>
		/// Called once when this machine ends, before Completed.
		/// </summary>
		protected virtual void OnTerminated()
		{
		}

		void IContext.ChangeState( StateBase state )
		{
			m_CurrentState	= state;
			state.OnEnter();
		}

		void IContext.Terminate()
		{
			End();
		}

		private void End()
		{
			if ( m_Done )
				return;
			m_Done			= true;
			m_CurrentState	= null;
			OnTerminated();
			if ( Completed != null )
				Completed();
		}

		private StateBase m_CurrentState;
		private bool m_Done;
	}
}
