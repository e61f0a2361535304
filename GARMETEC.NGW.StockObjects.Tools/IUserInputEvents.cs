/*
 * Declares one handler per forwarded mouse or key-press event, each taking the Windows Forms
 * arguments of that event.
 */
using System;
using System.Windows.Forms;
using GARMETEC.NGW.DocViewFramework;
using GARMETEC.GenUtils.Drawing;
using GARMETEC.GenUtils.StateMachine;

namespace GARMETEC.NGW.StockObjects.Tools
{
    public interface IUserInputEvents
    {
        /// <summary>
        /// Enter, hover and leave carry plain EventArgs, with no cursor position.
        /// </summary>
        void OnMouseEnter(EventArgs e);
        void OnMouseMove(MouseEventArgs e);
        void OnMouseWheel(MouseEventArgs e);
        void OnMouseHover(EventArgs e);
        void OnMouseDown(MouseEventArgs e);
        void OnMouseUp(MouseEventArgs e);
        void OnMouseLeave(EventArgs e);
        void OnKeyPress(KeyPressEventArgs e);
    }
}
