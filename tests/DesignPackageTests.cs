/*
 * Drives editing tools on a real WinForms EditableView hosted in a shown Form. It calls the
 * control's protected mouse handlers through reflection and moves the system cursor to match each
 * event. The Boxes document keeps two boxes in HIMETRIC units. The tests convert pixel moves with
 * ViewUnitConverter and compare with Grid.Snap results rather than fixed numbers, so the expected
 * values follow the screen's scale. Other tests start Netira through MainApp.Run and act on it
 * from a timer, load the EditingTools example by reflection, round-trip image XML through
 * IdmSerializer, and check how nested state machines end. Each test gets a fresh form and
 * document.
 */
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
using GARMETEC.NGW.Imagedatamodel;
using GARMETEC.NGW.StockObjects.Tools;
using ImageDesignPackage;
using Xunit;

namespace Tests
{
	/// <summary>The editing tools (GARMETEC.NGW.StockObjects.Tools) over an editable view, their state machines, and Netira.</summary>
	public class DesignPackageTests : IDisposable
	{
		/// <summary>
		/// The form is placed at (0,0) with a 400 x 300 client area. The rubber-band drags from
		/// (2,2) to (398,298) are sized to cover that area.
		/// </summary>
		readonly Form _form = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(0, 0), ClientSize = new Size(400, 300) };
		readonly EditableView _view = new EditableView { Dock = DockStyle.Fill };
		readonly Boxes _boxes = new Boxes();
		readonly Box _a, _b;

		public DesignPackageTests()
		{
			// Boxes are 2000 x 1000 HIMETRIC, so _a spans X 1100 to 3100 and _b starts at 4000.
			// They do not overlap, so a click at one box's centre hits only that box.
			_a = _boxes.Add(1100, 1000);
			_b = _boxes.Add(4000, 1000);
			_view.Document = _boxes;
			_form.Controls.Add(_view);
			// The form is shown and messages are pumped so that the view has a handle and its
			// laid-out size before any coordinate conversion or message.
			_form.Show();
			Application.DoEvents();
		}

		public void Dispose()
		{
			// The tool is detached from the view before the form and its controls are disposed.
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
			Point start = Mouse.Centre(_view, _a.Bounds);
			Rectangle before = _a.Bounds;

			// Mouse.Move waits past the tool's delay, so this drag is a move and not a band. The
			// expected location is the old location plus the 40 x 20 pixel delta in HIMETRIC, then
			// snapped; the size must stay unchanged.
			Mouse.Move(_view, start, start + new Size(40, 20));

			Size delta = ViewUnitConverter.DeltaToHimetric(_view, new Size(40, 20));
			Assert.Equal(_view.Grid.Snap(before.Location + delta), _a.Bounds.Location);
			Assert.Equal(before.Size, _a.Bounds.Size);
			Assert.Equal(1, completed);

			// The tool was armed again: a drag on empty space selects what the band covers.
			Mouse.Gesture(_view, new Point(2, 2), new Point(398, 298));
			Assert.Equal(2, _view.SelectionList.Count);
			Assert.Equal(2, completed);
		}

		[Fact]
		public void NetiraShowsTheImageMovesItsFieldsAndKeepsItsLayout()
		{
			string image = Path.Combine(Run.BinFolder, "Images", "sample.xml");
			Rectangle layout = new Rectangle(30, 40, 500, 350), restored = Rectangle.Empty;
			Point moved = Point.Empty, expected = Point.Empty;
			string[] fields = null;

			RunNetira(image, (form, view) =>
			{
				var document = (IEditableDocument)view.Document;
				fields = document.Objects.Cast<object>().Select(f => f.ToString()).ToArray();
				object field = document.Objects.Cast<object>().First();
				Point start = Mouse.Centre(view, document.GetBounds(field));
				// The expected position is computed inside the callback, before the move, because
				// the conversion needs the live view and the field's bounds before it moves.
				expected = view.Grid.Snap(document.GetBounds(field).Location + ViewUnitConverter.DeltaToHimetric(view, new Size(40, 20)));
				Mouse.Move(view, start, start + new Size(40, 20));
				moved = document.GetBounds(field).Location;
				form.Bounds = layout;
			});
			RunNetira(image, (form, view) => restored = form.Bounds);

			Assert.Equal(new[] { "Product", "Best before", "Batch", "Logo" }, fields);
			Assert.Equal(expected, moved);
			Assert.Equal(layout, restored);
		}

		/// <summary>Starts Netira as its Main does, acts on its window once shown, then closes it.</summary>
		static void RunNetira(string image, Action<Form, EditableView> act)
		{
			// An exception from act is caught inside the Tick handler and rethrown here after Run
			// returns, so it fails the test. The form is closed even when act throws.
			Exception error = null;
			// A WinForms timer ticks from the message loop of the thread that created it, so Tick
			// runs on this thread while Run is pumping. Stop on the first tick makes act run once.
			using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
			{
				timer.Tick += delegate
				{
					timer.Stop();
					// Exactly one open form named "MainForm" is expected.
					Form form = Application.OpenForms.Cast<Form>().Single(f => f.Name == "MainForm");
					try { act(form, form.Controls.OfType<EditableView>().Single()); }
					catch (Exception e) { error = e; }
					form.Close();
				};
				timer.Start();
				new MainApp().Run(new[] { image });
			}
			if (error != null)
				throw new Exception("Netira", error);
		}

		[Fact]
		public void RegionCreateAndResizeToolsReportTheDraggedArea()
		{
			Point from = new Point(10, 10), to = new Point(60, 40);
			Point screenFrom = _view.PointToScreen(from), screenTo = _view.PointToScreen(to);

			var region = new SelectRegionTool();
			// The region tool is registered directly with the view rather than set as its Tool,
			// then unregistered after one gesture.
			region.Register(_view);
			Mouse.Gesture(_view, from, to);
			region.Unregister(_view);
			// DragArea is inclusive in screen coordinates. A drag from (10,10) to (60,40) covers
			// 60 - 10 + 1 = 51 by 40 - 10 + 1 = 31 pixels.
			Assert.Equal(new Rectangle(screenFrom, new Size(51, 31)), region.DragArea);

			var create = new RecordingCreateTool { Shape = new DragRect() };
			_view.Tool = create;
			Mouse.Gesture(_view, from, to);
			// The create tool and the resize tool hand OnCreate and OnResizeComplete the screen
			// points of the press and the release.
			Assert.Equal(new[] { screenFrom, screenTo }, create.Points);

			var resize = new RecordingResizeTool();
			resize.Configure(_a, 0, ResizePoints.S | ResizePoints.E);
			_view.Tool = resize;
			// A resize configured on the S and E handles is expected to show the diagonal NW-SE
			// cursor.
			Assert.Equal(Cursors.SizeNWSE, resize.GetCursor(_view, from));
			Mouse.Gesture(_view, from, to);
			Assert.Equal(new[] { screenFrom, screenTo }, resize.Points);

			// The grid keeps an inclusive area whose corners are on it as it is, fine or coarse.
			_view.Grid.Spacing = new Size(20, 20);
			// With 20 x 20 spacing, p and q are the snapped screen corners. The area is built
			// inclusive (width q.X - p.X + 1), and applying the grid to it must return it
			// unchanged.
			var grid = new ShapeViewGrid(_view);
			Point p = grid.Apply(screenFrom), q = grid.Apply(screenTo);
			var area = new Rectangle(p, new Size(q.X - p.X + 1, q.Y - p.Y + 1));
			Assert.Equal(area, grid.Apply(area));
		}

		[Fact]
		public void ExampleToolsCreateResizeAndSelectBoxes()
		{
			Assembly example = Assembly.LoadFrom(Path.Combine(Run.BinFolder, "EditingTools.exe"));
			// Types are created by name from the EditingTools assembly in the bin folder, each
			// through its parameterless constructor.
			Func<string, object> create = name => Activator.CreateInstance(example.GetType("EditingTools." + name));
			var document = (IEditableDocument)create("BoxDocument");
			_view.Document = document;
			Func<int, int, Point> snapped = (x, y) => _view.Grid.Snap(ViewUnitConverter.ClientToHimetric(_view, new Point(x, y)));

			_view.Tool = (ITool)create("BoxCreateTool");
			// The box is drawn from (60,40) back to (10,10), yet its bounds run from
			// snapped(10,10) to snapped(60,40). The create tool is therefore expected to order a
			// reversed drag's corners.
			Mouse.Gesture(_view, new Point(60, 40), new Point(10, 10));
			object box = Assert.Single(document.Objects.Cast<object>());
			Point topLeft = snapped(10, 10), bottomRight = snapped(60, 40);
			Assert.Equal(Rectangle.FromLTRB(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y), document.GetBounds(box));

			var resize = (IHandlePointTool)create("BoxResizeTool");
			resize.Configure((IHandlePoints)box, 0, ResizePoints.S | ResizePoints.E);
			_view.Tool = resize;
			// With the S and E handles configured, the press at (200,100) does not land on the
			// box. A 40 x 20 pixel drag moves only the bottom-right corner by that delta, snapped,
			// and the top-left stays put.
			Mouse.Gesture(_view, new Point(200, 100), new Point(240, 120));
			Size delta = ViewUnitConverter.DeltaToHimetric(_view, new Size(40, 20));
			bottomRight = _view.Grid.Snap(bottomRight + delta);
			Assert.Equal(Rectangle.FromLTRB(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y), document.GetBounds(box));

			_view.Tool = (ITool)create("BoxRegionTool");
			// A band dragged from bottom-right to top-left is expected to select the single box.
			Mouse.Gesture(_view, new Point(398, 298), new Point(2, 2));
			Assert.Equal(new[] { box }, Selected());
		}

		[Fact]
		public void ShiftAddsOrRemovesAndCtrlToggles()
		{
			// Trace of the selection rules. A plain click on a gives [a]. Shift on b adds it: [a,
			// b]. A plain click on the already selected a keeps both. Shift on a removes it: [b].
			// Ctrl on a toggles it in at the end: [b, a]. Ctrl on b toggles it out: [a]. Shift on
			// empty space reports NOFIELDHIT and changes nothing, while a plain click there clears
			// the selection.
			var fsm = new SelectOrMoveToolFSM(_view);
			Point a = Mouse.Centre(_view, _a.Bounds), b = Mouse.Centre(_view, _b.Bounds), empty = new Point(2, 2);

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
			fsm.HitTest(Mouse.Centre(_view, _a.Bounds), Keys.None);
			fsm.HitTest(Mouse.Centre(_view, _b.Bounds), Keys.Shift);
			Point a = _a.Bounds.Location, b = _b.Bounds.Location;

			// _b, the box hit last, must land on the grid. _a must move by exactly the offset _b
			// took, so the spacing between the two boxes is kept even if _a ends off the grid.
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
			Point start = Mouse.Centre(_view, _a.Bounds);
			Rectangle before = _a.Bounds;
			Mouse.Press(_view, start);
			// The sleep gets past the move delay, so the drag is a real move. Escape before the
			// release must leave _a where it was.
			Thread.Sleep(250);
			Mouse.Drag(_view, start + new Size(40, 20));
			Escape(tool);
			Mouse.Release(_view, start + new Size(40, 20));
			Assert.Equal(before, _a.Bounds);

			var create = new RecordingCreateTool { Shape = new DragRect() };
			_view.Tool = create;
			Mouse.Press(_view, new Point(10, 10));
			Mouse.Drag(_view, new Point(60, 40));
			Escape(create);
			Mouse.Release(_view, new Point(60, 40));
			// A cancelled create never calls OnCreate, so Points stays null.
			Assert.Null(create.Points);
		}

		[Fact]
		public void ImageXmlResolvesLogoPathsAndKeepsWhatTheModelDoesNotKnow()
		{
			// Field bounds come from X, Y, Width and Height, and a logo's FilePath joins
			// DefaultLocation and FileName. After the edits and a cleared DefaultLocation, the
			// round trip must return FileName as the path unchanged. The unmodelled Font attribute
			// and the empty Prompts element must survive in the output.
			IImage image = IdmSerializer.ReadXml(null, "<Image Version=\"1\" DefaultLocation=\"Logos\"><Fields>"
				+ "<Field Name=\"Batch\" X=\"100\" Y=\"200\" Width=\"300\" Height=\"400\" Font=\"Arial\" />"
				+ "<LogoField Name=\"Logo\" FileName=\"a.bmp\" /></Fields><Prompts /></Image>");
			IField batch = image.Fields.First();
			var logo = (ILogoField)image.Fields.Last();
			Assert.Equal(new Rectangle(100, 200, 300, 400), batch.Bounds);
			Assert.Equal(Path.Combine("Logos", "a.bmp"), logo.FilePath);

			batch.Bounds = new Rectangle(150, 250, 300, 400);
			logo.FileName = "/tmp/copy/a.bmp";
			((IImageLoadContext)image).DefaultLocation = string.Empty;
			IImage read = IdmSerializer.ReadXml(null, IdmSerializer.WriteXML(image));

			Assert.Equal(new Rectangle(150, 250, 300, 400), read.Fields.First().Bounds);
			Assert.Equal("/tmp/copy/a.bmp", ((ILogoField)read.Fields.Last()).FilePath);
			Assert.Contains("Font=\"Arial\"", IdmSerializer.WriteXML(read));
			Assert.Contains("<Prompts />", IdmSerializer.WriteXML(read));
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

			// Ending the leaf is expected to end inner and then, through Machine.OnTerminated,
			// outer, in the order listed. The two further Terminate calls must add no entries, and
			// both machines end with no current state.
			leaf.Terminate();
			inner.Terminate();
			((IContext)inner).Terminate();

			Assert.Equal(new[] { "inner terminated", "outer terminated", "outer completed", "inner completed" }, events);
			Assert.Null(outer.CurrentState);
			Assert.Null(inner.CurrentState);
		}

		/// <summary>
		/// Maps the view's SelectionList to the selected objects in list order, so assertions check
		/// order as well as membership.
		/// </summary>
		object[] Selected()
		{
			var objects = new List<object>();
			foreach (ISelection s in _view.SelectionList)
				objects.Add(s.Object);
			return objects.ToArray();
		}

		void Escape(IMessageFilter tool)
		{
			// The message goes straight to the tool's PreFilterMessage, since each tool is an
			// IMessageFilter, so no message loop is needed to deliver it.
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

			/// <summary>
			/// The event is logged first. Then, when the machine runs inside another context, it
			/// terminates itself too, which the test expects to end its owner as well.
			/// </summary>
			protected override void OnTerminated()
			{
				_events.Add(_name + " terminated");
				if (Context != null)
					Terminate();
			}
		}

		class RecordingCreateTool : CreateTool, ITool
		{
			/// <summary>
			/// Records the screen points given to OnCreate instead of creating anything. The field
			/// is null until a gesture completes.
			/// </summary>
			public Point[] Points;
			protected override void OnCreate(Point start, Point end) { Points = new[] { start, end }; }
		}

		class RecordingResizeTool : ResizeTool
		{
			public Point[] Points;
			/// <summary>
			/// The resize shape is a fixed 20,20,50,40 rectangle using the handles set by
			/// Configure.
			/// </summary>
			protected override DragShape CreateShape() { return new DragResize(new DragRect(), new Rectangle(20, 20, 50, 40), Flags); }
			protected override void OnResizeComplete(Point start, Point end) { Points = new[] { start, end }; }
		}

		/// <summary>Raises a control's mouse events, the pointer put where each event is.</summary>
		static class Mouse
		{
			public static void Press(Control c, Point pt) { Raise(c, "OnMouseDown", pt); }
			public static void Drag(Control c, Point pt) { Raise(c, "OnMouseMove", pt); }
			public static void Release(Control c, Point pt) { Raise(c, "OnMouseUp", pt); }

			public static void Gesture(Control c, Point from, Point to)
			{
				Press(c, from);
				Drag(c, to);
				Release(c, to);
			}

			/// <summary>Presses, waits past the tools' 200 ms before a move starts, drags and releases.</summary>
			public static void Move(Control c, Point from, Point to)
			{
				Press(c, from);
				Thread.Sleep(250);
				Drag(c, to);
				Release(c, to);
			}

			public static Point Centre(IEditableView view, Rectangle himetric)
			{
				// The halves use integer division. A client rectangle at (42,38) sized 76 x 38
				// gives a centre of (80,57).
				Rectangle r = ViewUnitConverter.HimetricToClient(view, himetric);
				return new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
			}

			/// <summary>
			/// The cursor is moved to the event's screen point first, because the tools report
			/// screen points that the tests compare with PointToScreen. The protected On* handler
			/// is invoked by reflection, so the event is raised synchronously with a left-button
			/// single click.
			/// </summary>
			static void Raise(Control c, string handler, Point pt)
			{
				Cursor.Position = c.PointToScreen(pt);
				typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)
					.Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, pt.X, pt.Y, 0) });
			}
		}

		class Box : IHandlePoints
		{
			/// <summary>
			/// This is a public field, not a property, so Bounds.Offset in MoveSelection changes
			/// the stored rectangle. Through a property getter it would change a copy.
			/// </summary>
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

			/// <summary>
			/// Each selected box moves by exactly delta, with no snapping here, and Changed is
			/// raised after all of them have moved.
			/// </summary>
			public void MoveSelection(SelectionList selection, Grid grid, Size delta)
			{
				foreach (ISelection s in selection)
					((Box)s.Object).Bounds.Offset(delta.Width, delta.Height);
				if (Changed != null)
					Changed(this, EventArgs.Empty);
			}
		}
	}
}
