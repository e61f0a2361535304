using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using GARMETEC.GenUtils;
using GARMETEC.NGW.DocViewFramework;
using GARMETEC.NGW.StockObjects.Tools;

namespace EditingTools
{
	/// <summary>
	/// A view of boxes with a tool bar to pick the tool: select or move, select a region, create a
	/// box by dragging out its area, resize the selected box by dragging its bottom right corner.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static void Main()
		{
			BoxDocument document	= new BoxDocument();
			document.Add( new Rectangle( 1000, 1000, 3000, 1500 ) );
			document.Add( new Rectangle( 5000, 3000, 2000, 2000 ) );
			EditableView view	= new EditableView();
			view.Dock		= DockStyle.Fill;
			view.Document	= document;
			view.Tool		= new SelectOrMoveTool();

			ToolStrip bar	= new ToolStrip();
			bar.Items.Add( "Select", null, delegate { view.Tool = new SelectOrMoveTool(); } );
			bar.Items.Add( "Region", null, delegate { view.Tool = new BoxRegionTool(); } );
			bar.Items.Add( "Create", null, delegate { view.Tool = new BoxCreateTool(); } );
			bar.Items.Add( "Resize", null, delegate
			{
				if ( view.SelectionList.Reference == null )
					return;
				BoxResizeTool tool	= new BoxResizeTool();
				tool.Configure( (Box) view.SelectionList.Reference.Object, 0, ResizePoints.S | ResizePoints.E );
				view.Tool	= tool;
			} );

			Form form	= new Form();
			form.Text		= "Editing tools";
			form.ClientSize	= new Size( 500, 350 );
			form.Controls.Add( view );
			form.Controls.Add( bar );
			Application.Run( form );
		}
	}

	/// <summary>
	/// Selects the boxes inside the dragged region.
	/// </summary>
	public class BoxRegionTool : SelectRegionTool, ITool
	{
		protected override void OnFSMCompleted()
		{
			IEditableView view	= View;
			base.OnFSMCompleted();
			view.Select( ViewUnitConverter.ScreenToHimetric( view, GraphicUtils.Normalize( DragArea ) ), SelectOperations.New );
		}
	}

	/// <summary>
	/// Adds a box over the dragged area, its corners on the grid.
	/// </summary>
	public class BoxCreateTool : CreateTool, ITool
	{
		public BoxCreateTool()
		{
			Shape	= new DragRect();
		}

		protected override void OnCreate( Point start, Point end )
		{
			Rectangle area	= GraphicUtils.Normalize( Rectangle.FromLTRB( start.X, start.Y, end.X, end.Y ) );
			area	= ViewUnitConverter.ScreenToHimetric( View, area );
			Point topLeft		= View.Grid.Snap( area.Location );
			Point bottomRight	= View.Grid.Snap( new Point( area.Right, area.Bottom ) );
			((BoxDocument) View.Document).Add( Rectangle.FromLTRB( topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y ) );
		}
	}

	/// <summary>
	/// Moves the bottom right corner of a box (configured with ResizePoints.S | ResizePoints.E) by
	/// the drag, onto the grid.
	/// </summary>
	public class BoxResizeTool : ResizeTool
	{
		protected override DragShape CreateShape()
		{
			Rectangle bounds	= ViewUnitConverter.HimetricToScreen( View, ((Box) Object).Bounds );
			DragResize shape	= new DragResize( new DragRect(), bounds, Flags );
			shape.Constrainer	= new ShapeViewGrid( View );
			return shape;
		}

		protected override void OnResizeComplete( Point start, Point end )
		{
			Box box			= (Box) Object;
			Size delta		= ViewUnitConverter.DeltaToHimetric( View, new Size( end.X - start.X, end.Y - start.Y ) );
			Point corner	= View.Grid.Snap( new Point( box.Bounds.Right + delta.Width, box.Bounds.Bottom + delta.Height ) );
			((BoxDocument) View.Document).SetBounds( box, Rectangle.FromLTRB( box.Bounds.Left, box.Bounds.Top, corner.X, corner.Y ) );
		}
	}

	public class Box : IHandlePoints
	{
		public Rectangle Bounds;

		public override string ToString()
		{
			return "Box";
		}
	}

	/// <summary>
	/// Boxes, their bounds in HIMETRIC units.
	/// </summary>
	public class BoxDocument : IEditableDocument
	{
		public event EventHandler Changed;

		public IEnumerable Objects
		{
			get
			{
				return m_Boxes;
			}
		}

		public Rectangle GetBounds( object obj )
		{
			return ((Box) obj).Bounds;
		}

		public void Add( Rectangle bounds )
		{
			Box box	= new Box();
			m_Boxes.Add( box );
			SetBounds( box, bounds );
		}

		public void SetBounds( Box box, Rectangle bounds )
		{
			box.Bounds	= bounds;
			if ( Changed != null )
				Changed( this, EventArgs.Empty );
		}

		public void MoveSelection( SelectionList selection, Grid grid, Size delta )
		{
			foreach ( ISelection item in selection )
				((Box) item.Object).Bounds.Offset( delta.Width, delta.Height );
			if ( Changed != null )
				Changed( this, EventArgs.Empty );
		}

		private List<Box> m_Boxes	= new List<Box>();
	}
}
