using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using GARMETEC.NGW.DocViewFramework;

namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// Base class for a tool to resize an object.
	/// </summary>
	public abstract class ResizeTool : UserInputTool, IHandlePointTool
	{
		/// <summary>
		/// Gets or sets the object being dragged.
		/// </summary>
		public IHandlePoints Object
		{
			get
			{
				return _object;
			}

			set
			{
				_object	= value;
			}
		}

		/// <summary>
		/// Gets or sets the drag flags to use while resizing.
		/// </summary>
		public ResizePoints Flags
		{
			get
			{
				return _resizeFlags;
			}

			set
			{
				_resizeFlags	= value;
			}
		}
		/// <summary>
		/// Gets or sets the handle point for the resize operation.
		/// </summary>
		public int HandlePoint
		{
			get
			{
				return _handlePoint;
			}

			set
			{
				_handlePoint	= value;
			}
		}

		/// <summary>
		/// Configures tool for dragging operation.
		/// </summary>
		/// <param name="obj">Object being resized.</param>
		/// <param name="handlePoint">Resize handle being dragged.</param>
		/// <param name="flags">Drag flags.</param>
		public virtual void Configure( IHandlePoints obj, int handlePoint, ResizePoints flags )
		{
			// Register builds the state machine through CreateShape, so configure first if the
			// shape depends on these values.
			Object		= obj;
			HandlePoint	= handlePoint;
			Flags		= flags;
		}

		/// <summary>
		/// Creates the state machine for the resize tool user input.
		/// </summary>
		/// <returns>The drag area state machine.</returns>
		protected override UserInputContext CreateFSM()
		{
			return new DragAreaFSM( View, CreateShape() );
		}


		protected override void OnFSMCompleted()
		{
			DragAreaFSM fsm	= (DragAreaFSM) Context;
			// Cancelled or abandoned drags skip OnResizeComplete but still raise Completed.
			if ( fsm.OperationCompleted )
				OnResizeComplete( fsm.StartPosition, fsm.EndPosition );
			base.OnFSMCompleted ();
		}

		public override Cursor GetCursor( IEditableView view, Point pt )
		{
			// The cursor comes from the resize flags, regardless of registration or pt.
			return ViewUnitConverter.GetCursor( view, Flags );
		}

		/// <summary>
		/// start and end are the raw screen positions of press and release; the grid snapping
		/// applied while drawing is not applied to them.
		/// </summary>
		protected abstract void OnResizeComplete( Point start, Point end );

		protected abstract DragShape CreateShape();

		private int _handlePoint;
		private ResizePoints _resizeFlags;
		private IHandlePoints _object;
	}
}
