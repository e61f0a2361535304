using System.Drawing;

namespace GARMETEC.NGW.StockObjects.Tools
{
	/// <summary>
	/// Summary description for IShapeConstrainer.
	/// </summary>
	public interface IShapeConstrainer
	{
		/// <summary>
		/// Point and Rectangle are value types, so callers must use the returned value. The
		/// argument itself is never changed.
		/// </summary>
		Point Apply (Point point);
		Rectangle Apply (Rectangle area);
	}
}
