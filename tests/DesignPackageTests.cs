using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GARMETEC.GenUtils.StateMachine;
using GARMETEC.NGW.DocViewFramework;
using GARMETEC.NGW.StockObjects.Tools;
using Xunit;

namespace Tests
{
	/// <summary>The editing tools (006) over an editable view, their state machines, and Netira (008).</summary>
	public class DesignPackageTests : IDisposable
	{
		readonly Form _form = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(0, 0), ClientSize = new Size(400, 300) };
		readonly TestView _view = new TestView { Dock = DockStyle.Fill };
		readonly Boxes _boxes = new Boxes();
		readonly Box _a, _b;

		public DesignPackageTests()
		{
			_a = _boxes.Add(1100, 1000);
			_b = _boxes.Add(4000, 1000);
			_view.Document = _boxes;
			_form.Controls.Add(_view);
			_form.Show();
			Application.DoEvents();
		}

		public void Dispose()
		{
			_view.Tool = null;
			_form.Dispose();
		}

		[Fact]
		public void SelectOrMoveToolMovesTheSelectionOnTheGridAndSelectsWithTheRubberBand()
		{
			var tool = new SelectOrMoveTool();
			int completed = 0;
			tool.Completed += delegate { completed++; };
			_view.Tool = tool;
			Point start = _view.Centre(_a);
			Rectangle before = _a.Bounds;

			_view.Press(start);
			Thread.Sleep(250);
			_view.Drag(start + new Size(40, 20));
			_view.Release(start + new Size(40, 20));

			Size delta = ViewUnitConverter.DeltaToHimetric(_view, new Size(40, 20));
			Assert.Equal(_view.Grid.Snap(before.Location + delta), _a.Bounds.Location);
			Assert.Equal(before.Size, _a.Bounds.Size);
			Assert.Equal(1, completed);

			// The tool was armed again: a drag on empty space selects what the band covers.
			_view.Press(new Point(2, 2));
			_view.Drag(new Point(398, 298));
			_view.Release(new Point(398, 298));
			Assert.Equal(2, _view.SelectionList.Count);
			Assert.Equal(2, completed);
		}

		[Fact]
		public void RegionCreateAndResizeToolsReportTheDraggedArea()
		{
			Point from = new Point(10, 10), to = new Point(60, 40);
			Point screenFrom = _view.PointToScreen(from), screenTo = _view.PointToScreen(to);

			var region = new SelectRegionTool();
			region.Register(_view);
			_view.Gesture(from, to);
			region.Unregister(_view);
			Assert.Equal(new Rectangle(screenFrom, new Size(51, 31)), region.DragArea);

			var create = new RecordingCreateTool { Shape = new DragRect() };
			_view.Tool = create;
			_view.Gesture(from, to);
			Assert.Equal(new[] { screenFrom, screenTo }, create.Points);

			var resize = new RecordingResizeTool();
			resize.Configure(_a, 0, ResizePoints.S | ResizePoints.E);
			_view.Tool = resize;
			Assert.Equal(Cursors.SizeNWSE, resize.GetCursor(_view, from));
			_view.Gesture(from, to);
			Assert.Equal(new[] { screenFrom, screenTo }, resize.Points);
		}

		[Fact]
		public void ExampleToolsCreateResizeAndSelectBoxes()
		{
			Assembly example = Assembly.LoadFrom(Path.Combine(Run.BinFolder, "EditingTools.exe"));
			Func<string, object> create = name => Activator.CreateInstance(example.GetType("EditingTools." + name));
			var document = (IEditableDocument)create("BoxDocument");
			_view.Document = document;
			Func<int, int, Point> snapped = (x, y) => _view.Grid.Snap(ViewUnitConverter.ClientToHimetric(_view, new Point(x, y)));

			_view.Tool = (ITool)create("BoxCreateTool");
			_view.Gesture(new Point(60, 40), new Point(10, 10));
			object box = Assert.Single(document.Objects.Cast<object>());
			Point topLeft = snapped(10, 10), bottomRight = snapped(60, 40);
			Assert.Equal(Rectangle.FromLTRB(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y), document.GetBounds(box));

			var resize = (IHandlePointTool)create("BoxResizeTool");
			resize.Configure((IHandlePoints)box, 0, ResizePoints.S | ResizePoints.E);
			_view.Tool = resize;
			_view.Gesture(new Point(200, 100), new Point(240, 120));
			Size delta = ViewUnitConverter.DeltaToHimetric(_view, new Size(40, 20));
			bottomRight = _view.Grid.Snap(bottomRight + delta);
			Assert.Equal(Rectangle.FromLTRB(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y), document.GetBounds(box));

			_view.Tool = (ITool)create("BoxRegionTool");
			_view.Gesture(new Point(398, 298), new Point(2, 2));
			Assert.Equal(new[] { box }, Selected());
		}

		[Fact]
		public void ShiftAddsOrRemovesAndCtrlToggles()
		{
			var fsm = new SelectOrMoveToolFSM(_view);
			Point a = _view.Centre(_a), b = _view.Centre(_b), empty = new Point(2, 2);

			Assert.Equal(SelectResult.SELECTORMOVEFIELDS, fsm.HitTest(a, Keys.None));
			fsm.HitTest(b, Keys.Shift);
			Assert.Equal(new object[] { _a, _b }, Selected());
			fsm.HitTest(a, Keys.None);
			Assert.Equal(new object[] { _a, _b }, Selected());
			fsm.HitTest(a, Keys.Shift);
			Assert.Equal(new object[] { _b }, Selected());
			fsm.HitTest(a, Keys.Control);
			Assert.Equal(new object[] { _b, _a }, Selected());
			fsm.HitTest(b, Keys.Control);
			Assert.Equal(new object[] { _a }, Selected());
			Assert.Equal(SelectResult.NOFIELDHIT, fsm.HitTest(empty, Keys.Shift));
			Assert.Equal(new object[] { _a }, Selected());
			fsm.HitTest(empty, Keys.None);
			Assert.Empty(Selected());
		}

		[Fact]
		public void MoveSnapsTheReferenceAndKeepsTheLayout()
		{
			var fsm = new SelectOrMoveToolFSM(_view);
			fsm.HitTest(_view.Centre(_a), Keys.None);
			fsm.HitTest(_view.Centre(_b), Keys.Shift);
			Point a = _a.Bounds.Location, b = _b.Bounds.Location;

			fsm.MoveSelection(new Size(30, 7));

			Size delta = ViewUnitConverter.DeltaToHimetric(_view, new Size(30, 7));
			Point snapped = _view.Grid.Snap(b + delta);
			Assert.Equal(snapped, _b.Bounds.Location);
			Assert.Equal(a + new Size(snapped.X - b.X, snapped.Y - b.Y), _a.Bounds.Location);
		}

		[Fact]
		public void EscapeCancelsADragAndChangesNothing()
		{
			var tool = new SelectOrMoveTool();
			_view.Tool = tool;
			Point start = _view.Centre(_a);
			Rectangle before = _a.Bounds;
			_view.Press(start);
			Thread.Sleep(250);
			_view.Drag(start + new Size(40, 20));
			Escape(tool);
			_view.Release(start + new Size(40, 20));
			Assert.Equal(before, _a.Bounds);

			var create = new RecordingCreateTool { Shape = new DragRect() };
			_view.Tool = create;
			_view.Press(new Point(10, 10));
			_view.Drag(new Point(60, 40));
			Escape(create);
			_view.Release(new Point(60, 40));
			Assert.Null(create.Points);
		}

		[Fact]
		public void NestedMachineEndsItsOwnerAndEachEndsOnce()
		{
			var events = new List<string>();
			var outer = new Machine("outer", null, events);
			var inner = new Machine("inner", outer, events);
			var leaf = new StateBase(inner);
			((IContext)outer).ChangeState(inner);
			((IContext)inner).ChangeState(leaf);
			Assert.Same(leaf, inner.CurrentState);

			leaf.Terminate();
			inner.Terminate();
			((IContext)inner).Terminate();

			Assert.Equal(new[] { "inner terminated", "outer terminated", "outer completed", "inner completed" }, events);
			Assert.Null(outer.CurrentState);
			Assert.Null(inner.CurrentState);
		}

		object[] Selected()
		{
			var objects = new List<object>();
			foreach (ISelection s in _view.SelectionList)
				objects.Add(s.Object);
			return objects.ToArray();
		}

		void Escape(IMessageFilter tool)
		{
			Message m = Message.Create(_view.Handle, 0x0100, (IntPtr)27, IntPtr.Zero);
			tool.PreFilterMessage(ref m);
		}

		/// <summary>A machine that, when it ends, ends the machine it runs in as DefiningDragArea does.</summary>
		class Machine : StateContextBase
		{
			readonly string _name;
			readonly List<string> _events;

			public Machine(string name, IContext owner, List<string> events) : base(owner)
			{
				_name = name;
				_events = events;
				Completed += delegate { _events.Add(_name + " completed"); };
			}

			protected override void OnTerminated()
			{
				_events.Add(_name + " terminated");
				if (Context != null)
					Terminate();
			}
		}

		class RecordingCreateTool : CreateTool, ITool
		{
			public Point[] Points;
			protected override void OnCreate(Point start, Point end) { Points = new[] { start, end }; }
		}

		class RecordingResizeTool : ResizeTool
		{
			public Point[] Points;
			protected override DragShape CreateShape() { return new DragResize(new DragRect(), new Rectangle(20, 20, 50, 40), Flags); }
			protected override void OnResizeComplete(Point start, Point end) { Points = new[] { start, end }; }
		}
	}

	/// <summary>An editable view whose mouse events a test raises, the pointer put where each event is.</summary>
	class TestView : EditableView
	{
		public Point Centre(Box box)
		{
			Rectangle r = ViewUnitConverter.HimetricToClient(this, box.Bounds);
			return new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
		}

		public void Press(Point pt) { Raise(pt, OnMouseDown); }
		public void Drag(Point pt) { Raise(pt, OnMouseMove); }
		public void Release(Point pt) { Raise(pt, OnMouseUp); }

		public void Gesture(Point from, Point to)
		{
			Press(from);
			Drag(to);
			Release(to);
		}

		void Raise(Point pt, Action<MouseEventArgs> handler)
		{
			Cursor.Position = PointToScreen(pt);
			handler(new MouseEventArgs(MouseButtons.Left, 1, pt.X, pt.Y, 0));
		}
	}

	class Box : IHandlePoints
	{
		public Rectangle Bounds;
	}

	/// <summary>A document of boxes, 2000 x 1000 HIMETRIC each.</summary>
	class Boxes : IEditableDocument
	{
		readonly List<Box> _items = new List<Box>();

		public event EventHandler Changed;

		public Box Add(int x, int y)
		{
			var box = new Box { Bounds = new Rectangle(x, y, 2000, 1000) };
			_items.Add(box);
			return box;
		}

		public IEnumerable Objects { get { return _items; } }

		public Rectangle GetBounds(object obj) { return ((Box)obj).Bounds; }

		public void MoveSelection(SelectionList selection, Grid grid, Size delta)
		{
			foreach (ISelection s in selection)
				((Box)s.Object).Bounds.Offset(delta.Width, delta.Height);
			if (Changed != null)
				Changed(this, EventArgs.Empty);
		}
	}
}
