/*
 * Contract for saving a control's state into a dictionary and restoring it, keyed by type name.
 */
namespace GARMETEC.NGW.Services.Settings
{
	using System.Windows.Forms;
	using System.Collections;

	public interface IControlPersister
	{
		IDictionary GetPersistedProperties(Control control);
		void SetPersistedProperties(Control control, IDictionary properties);

		string TypeName{ get;}
	}
}
