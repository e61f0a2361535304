using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace GARMETEC.NGW.DocViewFramework
{
	/// <summary>
	/// A view whose document's objects can be selected and edited with tools. Positions and
	/// bounds are in HIMETRIC units (0.01 mm) of the document.
	/// </summary>
	public interface IEditableView
	{
		/// <summary>
		/// Gets the control that shows the view and raises its mouse events.
		/// </summary>
		Control Control { get; }

		/// <summary>
		/// Gets whether the document may be changed through the view.
		/// </summary>
		bool ReadOnly { get; }

		/// <summary>
		/// Gets the document shown; an <see cref="IEditableDocument"/>.
		/// </summary>
		object Document { get; }

		SelectionList SelectionList { get; }

		Grid Grid { get; }

		/// <summary>
		/// Gets the topmost object at the point, or null.
		/// </summary>
		object HitTest( Point ptHimetric );

		/// <summary>
		/// Selects the objects that lie inside the area.
		/// </summary>
		void Select( Rectangle rcHimetric, SelectOperations operation );
	}

	/// <summary>
	/// A document whose objects an editable view shows.
	/// </summary>
	public interface IEditableDocument
	{
		/// <summary>
		/// Gets the objects in drawing order, bottom first.
		/// </summary>
		IEnumerable Objects { get; }

		/// <summary>
		/// Gets the bounds of one of the objects, in HIMETRIC units.
		/// </summary>
		Rectangle GetBounds( object obj );

		/// <summary>
		/// Moves every selected object by the delta (HIMETRIC units).
		/// </summary>
		void MoveSelection( SelectionList selection, Grid grid, Size delta );

		/// <summary>
		/// Raised when objects have changed.
		/// </summary>
		event EventHandler Changed;
	}

	/// <summary>
	/// One selected object.
	/// </summary>
	public interface ISelection
	{
		object Object { get; }

		/// <summary>
		/// Gets the object's bounds in HIMETRIC units.
		/// </summary>
		Rectangle Bounds { get; }
	}

	/// <summary>
	/// How a selection is combined with the current one.
	/// </summary>
	public enum SelectOperations
	{
		/// <summary>Start a new selection.</summary>
		New,
		/// <summary>Replace the selection.</summary>
		Replace,
		/// <summary>Add to the selection.</summary>
		Add,
		/// <summary>Toggle in the selection.</summary>
		Xor,
	}

	/// <summary>
	/// Edges moved by a resize.
	/// </summary>
	[Flags]
	public enum ResizePoints
	{
		None	= 0,
		N		= 1,
		S		= 2,
		E		= 4,
		W		= 8,
	}

	/// <summary>
	/// A tool that works on a view while registered to it.
	/// </summary>
	public interface ITool
	{
		Cursor GetCursor( IEditableView view, Point pt );

		void Register( IEditableView view );

		void Unregister( IEditableView view );

		/// <summary>
		/// Raised when the tool has finished a gesture.
		/// </summary>
		event EventHandler Completed;
	}

	/// <summary>
	/// A tool that drags one of an object's handle points.
	/// </summary>
	public interface IHandlePointTool : ITool
	{
		void Configure( IHandlePoints obj, int handlePoint, ResizePoints flags );
	}

	/// <summary>
	/// An object with handle points that a handle point tool drags; the tools only hand it on.
	/// </summary>
	public interface IHandlePoints
	{
	}
}
