/*
 * Contracts for system services: each has a name and an integer priority, controllers add Start
 * and Stop, and agents also expose an underlying service object.
 */
using System.ComponentModel.Design;

namespace GARMETEC.Service.Core.Interfaces
{
	public interface ISystemService
	{
		string Name { get; }
		int Priority { get; }
	}

	public interface ISystemServiceController : ISystemService
	{
		void Start();

		void Stop();
	}

	public interface ISystemServiceInit
	{
		void Initialize( IServiceContainer serviceContainer );
	}

	public interface ISystemServiceAgent :
		ISystemServiceController,
		ISystemService
	{
		object Service { get; }
	}
}
