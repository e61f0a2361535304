/*
 * Extends a drag shape with a set of resize points and a bounding rectangle, both readable and
 * settable.
 */
using System;
using System.Drawing;

using GARMETEC.NGW.DocViewFramework;

namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// Summary description for IResizeShape
	/// </summary>
	public interface IResizeShape : IDragShape
	{
        ResizePoints Flags
        {
            get;
            set;
        }

        Rectangle Bounds
        {
            get;
            set;
        }
    }
}
