using System;
using System.ComponentModel.Design;
using GARMETEC.Service.Api;
using GARMETEC.Service.Core.Interfaces;

namespace GARMETEC.Service.Core.Utilities
{
	//-------------------------------------------------------------------------
	/// <summary>
	/// Base of the system services that manage plug-ins: Initialize gives them their context.
	/// </summary>
	public abstract class BasicManager<T> : IBasicManager<T>, ISystemServiceInit
	{
		PlugInManagerContext _context;

		public PlugInManagerContext Context
		{
			get { return _context; }
		}

		public abstract int Count { get; }

		public abstract T[] Instances { get; }

		public void Initialize(IServiceContainer serviceContainer)
		{
			_context = new PlugInManagerContext(serviceContainer, string.Empty);
		}
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// What a manager and its plug-ins reach of the service program.
	/// </summary>
	public class PlugInManagerContext : IServiceProvider
	{
		readonly IServiceProvider _services;

		/// <summary>The feature names the licence feature the plug-ins belong to.</summary>
		public PlugInManagerContext(IServiceProvider services, string feature)
		{
			_services = services;
		}

		public PlugInManagerContext(string feature)
			: this(null, feature)
		{
		}

		public object GetService(Type serviceType)
		{
			return _services == null ? null : _services.GetService(serviceType);
		}

		public IEventPublisher Events
		{
			get { return (IEventPublisher)GetService(typeof(IEventPublisher)); }
		}

		public IEventPostmaster EventPostmaster
		{
			get { return (IEventPostmaster)GetService(typeof(IEventPostmaster)); }
		}

		public ISystemServiceContainer SystemServiceContainer
		{
			get { return (ISystemServiceContainer)GetService(typeof(ISystemServiceContainer)); }
		}

		public GARMETEC.PlugIns.ITypeProvider TypeProvider
		{
			get { return (GARMETEC.PlugIns.ITypeProvider)GetService(typeof(GARMETEC.PlugIns.ITypeProvider)) ?? GARMETEC.PlugIns.TypeProvider.Instance; }
		}
	}
}
