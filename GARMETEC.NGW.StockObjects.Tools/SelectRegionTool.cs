using System.Drawing;
using System.Windows.Forms;

using GARMETEC.NGW.DocViewFramework;

namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// Tool to select a rectangular region of the view.
	/// </summary>
	public class SelectRegionTool : UserInputTool
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="SelectRegionTool"/> class.
		/// </summary>
		public SelectRegionTool()
		{
		}

		/// <summary>
		/// Create the state machine for the select region tool user input.
		/// </summary>
		/// <returns>The drag area state machine.</returns>
		protected override UserInputContext CreateFSM()
		{
			// A plain DragRect with no constrainer, so the marquee is not snapped to the grid.
			return new DragAreaFSM( View, new DragRect() );
		}

		/// <summary>
		/// Gets the area selected with this tool.
		/// </summary>
		public Rectangle DragArea
		{
			get
			{
				return m_DragArea;
			}

			set
			{
				m_DragArea	= value;
			}
		}

		protected override void OnFSMCompleted()
		{
			DragAreaFSM fsm	= (DragAreaFSM) Context;
			// Inclusive screen-coordinate rectangle: start (10,10) and end (20,15) give size 11x6.
			// Not normalized, so a drag up or left gives a zero or negative size, and a cancelled
			// drag (end reset to start) gives 1x1.
			m_DragArea = new Rectangle( fsm.StartPosition, new Size( fsm.EndPosition.X - fsm.StartPosition.X + 1, fsm.EndPosition.Y - fsm.StartPosition.Y + 1 ) );
			base.OnFSMCompleted ();
		}

		private Rectangle m_DragArea = Rectangle.Empty;
	}
}
