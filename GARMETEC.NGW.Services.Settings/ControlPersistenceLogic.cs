using System.Collections;
using System.Collections.Specialized;
using System.Windows.Forms;

namespace GARMETEC.NGW.Services.Settings
{
	/// <summary>
	/// For any control without a persister of its own: it stores nothing, but the empty entry
	/// lets SingleControlPersistence reach the control's children.
	/// </summary>
	public class ControlPersistenceLogic : IControlPersister
	{
		public ControlPersistenceLogic() {}

		public IDictionary GetPersistedProperties(Control control)
		{
			return new ListDictionary();
		}

		public void SetPersistedProperties(Control control, IDictionary props)
		{
		}

		public string TypeName {
			get { return typeof(System.Windows.Forms.Control).FullName; }
		}
	}
}
