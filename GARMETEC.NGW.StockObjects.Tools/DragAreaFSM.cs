using System;
using System.Drawing;
using System.Windows.Forms;

using GARMETEC.NGW.DocViewFramework;
using GARMETEC.GenUtils.StateMachine;
using GARMETEC.GenUtils;

namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// State machine context for dragging out an area with the mouse.
	/// </summary>
	public class DragAreaFSM : UserInputContext
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="DragAreaFSM"/> class.
		/// </summary>
		/// <param name="view">Current view.</param>
		public DragAreaFSM( IEditableView view ) : base( view )
		{
			// Every machine starts in Waiting. This constructor leaves Shape null, so it must be
			// set before the first drag is drawn.
			CurrentState	= new GARMETEC.NGW.StockObjects.Tools.DragArea.States.Waiting( this );
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DragAreaFSM"/> class.
		/// </summary>
		/// <param name="view">Current view.</param>
		/// <param name="shape">Drag shape to use when capturing the drag area.</param>
		public DragAreaFSM( IEditableView view, IDragShape shape ) : base( view )
		{
			Shape = shape;
			CurrentState	= new GARMETEC.NGW.StockObjects.Tools.DragArea.States.Waiting( this );
		}


		/// <summary>
		/// Initializes a new instance of the <see cref="DragAreaFSM"/> class.
		/// </summary>
		/// <param name="view">Current view.</param>
		/// <param name="context">Original context if view is being replaced.</param>
		public DragAreaFSM( IEditableView view, IContext context ) : base( view, context )
		{
			CurrentState	= new GARMETEC.NGW.StockObjects.Tools.DragArea.States.Waiting( this );
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DragAreaFSM"/> class.
		/// </summary>
		/// <param name="view">Current view.</param>
		/// <param name="context">Original context if view is being replaced.</param>
		/// <param name="shape">Drag shape to use when capturing the drag area.</param>
		public DragAreaFSM( IEditableView view, IContext context, IDragShape shape ) : base( view, context )
		{
			Shape = shape;
			CurrentState	= new GARMETEC.NGW.StockObjects.Tools.DragArea.States.Waiting( this );
		}

		public IDragShape Shape
		{
			get
			{
				return m_Shape;
			}

			set
			{
				m_Shape	= value;
			}
		}

		public Rectangle DragArea
		{
			get
			{
				// Width and height are End minus Start, without the +1 used by the drawing shapes.
				return GraphicUtils.Normalize( new Rectangle( m_StartPosition.X,
																											m_StartPosition.Y,
																											m_EndPosition.X - m_StartPosition.X,
																											m_EndPosition.Y - m_StartPosition.Y ) );
			}
		}

		/// <summary>
		/// Gets or sets whether or not the operation this context handles was completed by the user.
		/// </summary>
		public bool OperationCompleted
		{
			get
			{
				// Point.Empty doubles as "not set", so a press or release exactly at screen (0,0)
				// counts as not completed.
				return m_operationCompleted && !m_StartPosition.IsEmpty && !EndPosition.IsEmpty;
			}

			set
			{
				m_operationCompleted	= value;
			}
		}

		public Point StartPosition
		{
			get
			{
				return m_StartPosition;
			}

			set
			{
				m_StartPosition = value;
			}
		}

		public Point EndPosition
		{
			get
			{
				return m_EndPosition;
			}

			set
			{
				m_EndPosition = value;
			}
		}

		private bool			m_operationCompleted = false;
		private IDragShape m_Shape				=	null;
		private Point      m_StartPosition	=	Point.Empty;
		private Point      m_EndPosition	=	Point.Empty;
	}
}

namespace GARMETEC.NGW.StockObjects.Tools.DragArea.States
{
	/// <summary>
	/// Base class for the DragArea state machine.
	/// </summary>
	internal class DragAreaState : UserInputState
	{
		public DragAreaState( IContext c ) : base( c )
		{}

		public new DragAreaFSM Context
		{
			get
			{
				return ( DragAreaFSM ) base.Context;
			}
		}
	}

	/// <summary>
	/// "Waiting" state for the drag area state machine.  Transitions on any mouse-down event.
	/// </summary>
	internal class Waiting : DragAreaState
	{
		public Waiting( IContext c ) : base( c )
		{}

		public override void OnMouseDown(MouseEventArgs e)
		{
			// save the starting position in the drag area context
			Context.StartPosition = Control.PointToScreen( new Point( e.X, e.Y ) );
			// enter processing state.
			ChangeState (new ProcessGesture (Context));
		}

	}

	/// <summary>
	/// This is the state where we capture the drag area.
	/// </summary>
	internal class ProcessGesture : DragAreaState
	{
		public ProcessGesture( IContext c ) : base( c )
		{}

		public override void OnEnter()
		{
			// The DrawShape at the end shows the outline; every later call toggles it off or on,
			// so draws must stay paired.
			base.OnEnter ();

			// save starting point
			m_initial	= Context.StartPosition;

			// get mouse position
			m_current	= System.Windows.Forms.Control.MousePosition;

			// sometimes mouse cursor is jumbled when we get parent's message
			if ( m_initial.IsEmpty )
				m_initial	= m_current;

			// show shape from starting point
			DrawShape();
		}

		/// <summary>
		/// Erase at the old points, update, redraw: the erase only works while m_current still
		/// holds the position of the last draw.
		/// </summary>
		public override void OnMouseMove(MouseEventArgs e)
		{
			// remove the previous shape
			DrawShape();

			// save the current cursor location
			m_current = Control.PointToScreen( new Point( e.X, e.Y ) );

			// show the shape as we move it
			DrawShape();
		}

		/// <summary>
		/// A wheel event ends the drag without setting OperationCompleted, so tools treat it as
		/// abandoned; the whole control is repainted as well.
		/// </summary>
		public override void OnMouseWheel(MouseEventArgs mea)
		{
			// erase shape
			EndSelection();

			// Force the entire control to update
			Control.Invalidate();
		}

		public override void OnMouseUp(MouseEventArgs e)
		{
			// Stored before EndSelection terminates the machine, so completion handlers read the
			// final values.
			Context.StartPosition	= m_initial;
			Context.EndPosition		= m_current;
			Context.OperationCompleted	= true;

			// erase shape
			EndSelection();
		}

		/// <summary>
		/// Erases the outline, then collapses the drag to a single point; OperationCompleted stays
		/// false, so the create and resize tools skip their action.
		/// </summary>
		public override void OnCancel()
		{
			DrawShape();
			Context.EndPosition = Context.StartPosition;
			Terminate();
		}

		/// <summary>
		/// Helper function to remove the drag shape from the screen and terminate
		/// the state machine.
		/// </summary>
		private void EndSelection()
		{
			// erase shape
			DrawShape();

			// end the state machine
			Terminate ();
		}

		private void DrawShape()
		{
			// Shape must be non-null here, or the first draw throws.
			Context.Shape.Draw( m_initial, m_current );
		}

		private Point m_current	= Point.Empty;
		private Point m_initial	= Point.Empty;
	}
}
