using System;
using System.Drawing;
using System.Windows.Forms;

using GARMETEC.GenUtils.StateMachine;

namespace GARMETEC.NGW.StockObjects.Tools.SelectOrMove.States
{
    /// <summary>
    /// First state. It routes a mouse press either to rubber-band selection or to waiting for a
    /// move.
    /// </summary>
    internal class WaitingForMouseDown : UserInputState
    {
        public WaitingForMouseDown (IContext c)
            : base (c)
        {
        }

        public override void OnMouseDown (MouseEventArgs e)
        {
            // The right button ends the sequence without touching the selection.
            if (e.Button == MouseButtons.Right)
            {
                // Don't do anything -- drag area not supported for right click
                Terminate();
                return;
            }

            SelectOrMoveToolFSM fsm = (SelectOrMoveToolFSM)Context;

            //  Determine if the user has clicked on a field.
            SelectResult res = fsm.HitTest (Context.MouseDown, Control.ModifierKeys);
            switch (res)
            {
            case SelectResult.NOFIELDHIT:
                ChangeState (new DefiningDragArea (Context));
                break;

            case SelectResult.SELECTORMOVEFIELDS:
                // If anything was already selected, and a mousedown
                // occurs, we don't want the selection to change, but
                // we still want to be able to move the selection.
                // In this case, if the shift key is NOT down, then
                // the selection hasn't changed.
                if ((Control.ModifierKeys & Keys.Shift) != Keys.Shift)
                {
                    ChangeState (new WaitingToMove (Context));
                }
                // With Shift held the state does not change, so the click only edits the selection
                // and no move follows.
                break;
            }
        }
    }

    internal class DefiningDragArea : DragAreaFSM
    {
        public DefiningDragArea (UserInputContext context)
            : base (context.View, context, new DragRect())
        {
        }

        public override void OnEnter()
        {
            base.OnEnter();

            // The real press was handled by the previous state. It is replayed at the stored
            // MouseDown position so the rectangle is anchored there.
            MouseEventArgs evtMouse = new MouseEventArgs (MouseButtons.Left, 1, Context.MouseDown.X, Context.MouseDown.Y, 0);
            OnMouseDown (evtMouse);

            Context.Cursor = Cursors.Cross;
        }

        protected override void OnTerminated ()
        {
            Rectangle dragArea = DragArea;

            // A zero width or height means a click without a drag, so the selection left by
            // HitTest stands.
            if ((dragArea.Width != 0) && (dragArea.Height != 0))
            {
                SelectOrMoveToolFSM fsm = (SelectOrMoveToolFSM)Context;
                fsm.SelectInDragArea (dragArea);
            }

            base.OnTerminated();

            Terminate();
        }
    }

    internal class WaitingToMove : UserInputState
    {
        private DateTime m_startTime;
        private Point m_startPos = Point.Empty;

        public WaitingToMove (IContext c)
            : base (c)
        {
        }

        public override void OnEnter()
        {
            // Client coordinates, to match e.X and e.Y in OnMouseMove.
            m_startPos = Control.PointToClient(Cursor.Position);
            m_startTime = DateTime.Now;
            base.OnEnter();
        }

        public override void OnMouseMove(MouseEventArgs e)
        {
			//ignore if the view is the read only
			if(Context.View.ReadOnly == false)
			{
				// The move starts only after 200 ms and a change in cursor position, so a quick
				// click or jitter does not drag. In read-only views movement never leaves this
				// state.
				if ((DateTime.Now - m_startTime).TotalMilliseconds > 200)
				{
					//  Determine if the cursor has moved since we got on.
					if ((m_startPos.X != e.X) || (m_startPos.Y != e.Y))
					{
						ChangeState(new MovingSelection(Context));
					}
				}
			}
		}

        /// <summary>
        /// Eat the response the base class would normally make.
        /// </summary>
        public override void OnMouseUp (MouseEventArgs e)
        {
            SelectOrMoveToolFSM fsm = (SelectOrMoveToolFSM)Context;

            //  If more than one field is selected and there is no mouse 
            //  movement, change selection to just the field the mouse is over.
            if (Context.View.SelectionList.Count > 1)
            {
                fsm.SelectObject (m_startPos, Control.ModifierKeys);
            }

            Terminate();
        }
    }

    internal class MovingSelection : DragAreaFSM
    {
        public MovingSelection (UserInputContext c)
            : base (c.View, c)
        {
        }

        public override void OnEnter()
        {
            Shape = Context.CreateSelectShape();

            base.OnEnter();

            MouseEventArgs evtMouse = new MouseEventArgs (MouseButtons.Left, 1, Context.MouseDown.X, Context.MouseDown.Y, 0);
            // Replays the original press so the drag offset is measured from where the mouse went
            // down.
            OnMouseDown (evtMouse);

            Context.Cursor = Cursors.SizeAll;
        }

        protected override void OnTerminated ()
        {
            Size delta;

            Point pt = EndPosition;
            delta = new Size (pt.X - StartPosition.X, EndPosition.Y - StartPosition.Y);

            // A cancelled drag or a zero offset leaves the document unchanged.
            if (!delta.IsEmpty && OperationCompleted)
            {
                Context.MoveSelection (delta);
            }

            base.OnTerminated();

            Terminate();
        }

        /// <summary>
        /// Hides the base property with the typed machine, so CreateSelectShape and MoveSelection
        /// can be called directly.
        /// </summary>
        private SelectOrMoveToolFSM Context
        {
            get { return (SelectOrMoveToolFSM)base.Context; }
        }
    }
}
