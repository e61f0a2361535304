using System.Drawing;
using System.Windows.Forms;

using GARMETEC.NGW.DocViewFramework;

namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// Base class for a tool that creates an object by dragging out its area.
	/// </summary>
	public abstract class CreateTool : UserInputTool
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="CreateTool"/> class.
		/// </summary>
		public CreateTool()
		{
		}

		/// <summary>
		/// Gets and sets the Shape used for the create tool.
		/// </summary>
		public IDragShape Shape
		{
			get
			{
				return m_shape;
			}

			set
			{
				m_shape	= value;
			}
		}

		/// <summary>
		/// Create the state machine for the Create tool user input.
		/// </summary>
		/// <returns>The drag area state machine.</returns>
		protected override UserInputContext CreateFSM()
		{
			// A fresh grid constrainer replaces any the shape had, each time the tool is
			// registered. Shape must be set before Register or this throws.
			m_shape.Constrainer	= new ShapeViewGrid( View );
			return new DragAreaFSM( View, m_shape );
		}

		/// <summary>
		/// Calls OnCreate if the drag was completed by the user.
		/// </summary>
		protected override void OnFSMCompleted ()
		{
			DragAreaFSM fsm	= (DragAreaFSM) Context;
			// Only a drag finished with MouseUp reaches OnCreate; the points are raw screen
			// positions, not snapped.
			if ( fsm.OperationCompleted )
				OnCreate( fsm.StartPosition, fsm.EndPosition );
			base.OnFSMCompleted ();
		}

		protected abstract void OnCreate( Point start, Point end );

		private IDragShape m_shape;
	}
}
