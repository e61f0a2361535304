/*
 * Declares the contracts shared by core service parts: actions, persistence, resource
 * repositories, logbook writers, event registration, triggers, log-on and session handling, and
 * event dispatch. The interfaces hold no state and set no call order beyond what implementers
 * define. The one member with a value is a constant public key that the log-on contract uses to
 * restrict which assemblies may call it.
 */
using System;
using System.ComponentModel.Design;
using System.Globalization;
using System.Security.Permissions;
using System.Collections.Generic;

using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using GARMETEC.Service.Api.Devices;

namespace GARMETEC.Service.Core.Interfaces
{
	//-------------------------------------------------------------------------
	internal static class InternalAssembly
	{
		/// <summary>
		/// Hex-encoded strong-name public key blob referenced by every StrongNameIdentityPermission
		/// on ICoreLogOn; it must match the signing key of the assemblies allowed to call those
		/// members, so changing it locks out current callers.
		/// </summary>
		internal const string PublicKey =
			"0024000004800000940000000602000000240000525341310004000001000100CF86EBAFF8F99AF770CB93570715FE21693984474A3577F679B59A5213D9969A27AFBE6EB82FEE1EF9610CB98892BD977D6526E587E25E16BC4219863F41E4D883AE544861CC79217CB34D945AD9D14F40BC9866E90D04313E85E023C0875C5EFAE78369FAA034913FB65DE369E182722C78835F45ECFCDD8A19FE353616D2C1";
	}

	//-------------------------------------------------------------------------
	public interface IAction
	{
		void Execute();
	}

	//-------------------------------------------------------------------------
	public interface IPersist
	{
		void Load();

		void Save();
	}

	//-------------------------------------------------------------------------
	public interface IRemoteDataSourceEvents
	{
		event EventHandler<DataItemsChangedEventArgs> DataItemsChanged;
	}

	//-------------------------------------------------------------------------
	public interface IResourceRepositoryProvider
	{
		/// <summary>
		/// Every member except RemoveContent takes a ResourceType, and each per-item member also
		/// takes a name, so callers identify an entry by both values.
		/// </summary>
		byte[] Lookup( ResourceType type, string name );
		void Add( ResourceType type, string name, byte[] content );
		string[] Enumerate( ResourceType type );
		bool Exists( ResourceType type, string name );
		void Remove( ResourceType type, string name );
		void RemoveContent();
		void Rename( ResourceType type, string oldName, string newName );
	}

	//-------------------------------------------------------------------------
	public interface IAppendingResourceRepositoryProvider :
		IResourceRepositoryProvider
	{
		/// <summary>
		/// Adds appending raw bytes to a named entry; the meaning of the returned long is set by
		/// each implementation, not by this contract.
		/// </summary>
		long Append( ResourceType type, string name, byte[] data );
	}

	//-------------------------------------------------------------------------
	public interface ILogbookWriter : IConfigurable
	{
		bool Open { get; set; }

		/// <summary>
		/// Receives the source container, the names of the properties to log, the column names and
		/// the timestamp of the record in one call.
		/// </summary>
		void Write( IPropertyContainer propContainer,
		            string[] loggedProperties,
		            string[] columnNames,
		            DateTime dateTime );
	}

	//-------------------------------------------------------------------------
	public interface IPlugInInitialize
	{
		void Init( IPlugIn plugIn );
	}

	//-------------------------------------------------------------------------
	/// <summary>
	/// Used by factories, which publishes static, but user dependent events
	/// </summary>
	public interface IEventRegistrar
	{
		void RegisterPublisher( IPublisher publisher );
		void UnregisterPublisher( IPublisher publisher );
	}

	//-------------------------------------------------------------------------
	public interface ITrigger
	{
		event EventHandler Fired;

		string Description { get; }
	}

	//-------------------------------------------------------------------------
	public interface IStorageLocation
	{
		string GetLocation( ISystemService service );
	}

	//-------------------------------------------------------------------------
	public interface IServiceProviderInit
	{
		void Init( IServiceProvider provider );
	}

	//-------------------------------------------------------------------------
	public interface ISystemLogbookWriter : IPlugInStatus
	{
		/// <summary>
		/// Returns bool, unlike IRestoreSystemLogBook.Add, so the writer can report an outcome to
		/// the caller while the restore variant returns nothing.
		/// </summary>
		bool Add( SystemLogBookRecord record );

		void Clear();

		event EventHandler ErrorOrWarning;

		event EventHandler<ArchivedEventArgs> Archived;

		ISystemLogReader Reader { get; }
	}

	//-------------------------------------------------------------------------
	public interface IRestoreSystemLogBook
	{
		void Add( SystemLogBookRecord record );

		void Clear();
	}

	//-------------------------------------------------------------------------
	public interface IThreadSafe
	{
		/// <summary>
		/// Lets a component state at run time whether it may be called from several threads, so
		/// callers can check before sharing it.
		/// </summary>
		bool ThreadSafe { get; }
	}

	//---------------------------------------------------------------------
	public interface IXmlSerializerTypeProvider
	{
		IEnumerable<Type> Types { get; }
	}

	//-------------------------------------------------------------------------
	public interface ICoreConnectivityManagement :
		ISystemServiceContainer
	{
		/// <summary>
		/// Inherits the service-container members and adds enumeration of the hosted services, plus
		/// Start and Stop that report success as bool, unlike ISystemServiceController whose Start
		/// and Stop return nothing.
		/// </summary>
		IEnumerable<ISystemService> Services { get; }

		bool Start();

		bool Stop();

		bool IsRunning { get; }
	}

	//-------------------------------------------------------------------------
	public interface ILifetime
	{
		void OnCreated();
		void OnRemoved();
	}

	//-------------------------------------------------------------------------
	public interface ICommitChanges
	{
		void Commit();
	}

	//-------------------------------------------------------------------------
	public interface IPasswordValidatorProvider
	{
		bool IsValid( IUserAccount account, string password );
	}

	//-------------------------------------------------------------------------
	public interface IPasswordMonitor
	{
		void OnChangedPassword( IUserAccount account, string newPassword );
	}

	//-------------------------------------------------------------------------
	public interface IPlugInStatusUpdate : IPlugInStatus
	{
		event EventHandler StatusChanged;
	}

	//-------------------------------------------------------------------------
	public interface ICoreLogOn
	{
		/// <summary>
		/// LinkDemand is checked when a caller is JIT-linked to this member: the immediate caller
		/// must carry a strong name whose public key equals InternalAssembly.PublicKey, otherwise a
		/// SecurityException is thrown; callers further up the stack are not checked.
		/// </summary>
		[StrongNameIdentityPermission( SecurityAction.LinkDemand,
		                               PublicKey =
		                                       InternalAssembly.PublicKey )]
		ISecurityToken CoreLogOn( string userName );

		/// <summary>
		/// Same link-time restriction as the single-argument overload; this overload also takes a
		/// password, an application name and separate formatting and UI cultures.
		/// </summary>
		[StrongNameIdentityPermission( SecurityAction.LinkDemand,
		                               PublicKey =
		                                       InternalAssembly.PublicKey )]
		ISecurityToken CoreLogOn( string username, string password,
		                          string application, CultureInfo culture,
		                          CultureInfo uiCulture );

		[StrongNameIdentityPermission( SecurityAction.LinkDemand,
		                               PublicKey =
		                                       InternalAssembly.PublicKey )]
		void CoreLogOff( ISecurityToken token );

		[StrongNameIdentityPermission( SecurityAction.LinkDemand,
		                               PublicKey =
		                                       InternalAssembly.PublicKey )]
		void TerminateSession( Guid sessionId );
	}

	//-------------------------------------------------------------------------
	public interface ITokenLookup
	{
		ISecurityToken GetToken( Guid sessionId );
	}

	//-------------------------------------------------------------------------
	public interface IDispatchThread
	{
		void RegisterBatchSubscriber( IBatchSubscriber batchSubscriber );

		/// <summary>
		/// The bool result reports the outcome of adding the event for the given subscriber; batch
		/// subscribers are registered separately through RegisterBatchSubscriber.
		/// </summary>
		bool Add( IEvent evt, ISubscriber subscriber );
	}
}
