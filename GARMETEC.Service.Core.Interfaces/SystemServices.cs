/*
 * Supporting types for system services: a comparer that orders services by priority,
 * event-argument classes for data-item changes, status messages and archiving, and an assembly
 * attribute that describes published events with localized names. DataItemsChangedEventArgs
 * gathers changes into a private list that rejects a second entry for the same data item and
 * exposes it only through a read-only wrapper. PublishEventAttribute resolves its name and
 * description through a ResourceManager built from the assembly of a given type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Globalization;
using System.Reflection;
using System.Resources;

using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;
using System.Collections;

namespace GARMETEC.Service.Core.Interfaces
{
	//-------------------------------------------------------------------------
	public class SystemServiceComparer : IComparer
	{
		/// <summary>
		/// Orders by ascending Priority, so with SystemServicePriority a more negative value comes
		/// first; objects that are null or not ISystemService sort before any service and compare
		/// equal to each other.
		/// </summary>
		public int Compare( object x, object y )
		{
			var ssA = x as ISystemService;
			var ssB = y as ISystemService;
			if ( ssA == null )
			{
				if ( ssB == null )
				{
					return 0;
				}
				return -1;
			}
			if ( ssB == null )
			{
				return 1;
			}
			return ssA.Priority.CompareTo( ssB.Priority );
		}
	}

	//-------------------------------------------------------------------------
	public class DataItemsChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Holds at most one entry per data item; every public path that adds goes through Add and
		/// its duplicate check.
		/// </summary>
		readonly List<DataItemChangedInfo> _changes = new List<DataItemChangedInfo>();

		public DataItemsChangedEventArgs()
		{
		}

		public DataItemsChangedEventArgs( DataItemChangedInfo change )
		{
			Add( change );
		}

		public DataItemsChangedEventArgs( IEnumerable<DataItemChangedInfo> changes )
		{
			if ( changes == null )
				throw new ArgumentNullException( "changes" );

			foreach ( DataItemChangedInfo change in changes )
				Add( change );
		}

		/// <summary>
		/// Builds the difference between two subscription lists: items only in the old list become
		/// Unsubscribe, items only in the new list become Subscribe, and items in both are skipped.
		/// Example: old {A, B} and new {B, C} give A Unsubscribe, then C Subscribe. A name repeated
		/// within one array and absent from the other is added twice, and the second Add throws
		/// InvalidOperationException.
		/// </summary>
		public DataItemsChangedEventArgs( string[] oldDataItems, string[] newDataItems )
		{
			if ( oldDataItems == null )
				throw new ArgumentNullException( "oldDataItems" );

			if ( newDataItems == null )
				throw new ArgumentNullException( "newDataItems" );

			foreach ( string oldDataItem in oldDataItems )
			{
				if (
					Array.IndexOf( newDataItems, oldDataItem ) == -1 )
				{
					Add( oldDataItem, DataItemHint.Unsubscribe );
				}
			}

			foreach ( string newDataItem in newDataItems )
			{
				if ( Array.IndexOf( oldDataItems, newDataItem ) == -1 )
				{
					Add( newDataItem, DataItemHint.Subscribe );
				}
			}
		}

		public void Add( string dataItem, DataItemHint hint )
		{
			if ( dataItem == null )
				throw new ArgumentNullException( "dataItem" );

			Add( new DataItemChangedInfo( dataItem, hint ) );
		}

		public void Add( DataItemChangedInfo change )
		{
			if ( change == null )
				throw new ArgumentNullException( "change" );

			// A duplicate data item name throws rather than merging with or replacing the earlier
			// hint.
			if ( InternalFind( change.DataItem ) != null )
				throw new InvalidOperationException();

			_changes.Add( change );
		}

		public bool Contains( string dataItem )
		{
			if ( dataItem == null )
				throw new ArgumentNullException( "dataItem" );

			return InternalFind( dataItem ) != null;
		}

		public DataItemChangedInfo Find( string dataItem )
		{
			if ( dataItem == null )
				throw new ArgumentNullException( "dataItem" );

			return InternalFind( dataItem );
		}

		public ReadOnlyCollection<DataItemChangedInfo> Changes
		{
			// Each call wraps the live list, so the collection reflects later Add calls but cannot
			// be changed through it.
			get{ return new ReadOnlyCollection<DataItemChangedInfo>( _changes ); }
		}

		DataItemChangedInfo InternalFind( string dataItem )
		{
			return _changes.Find( delegate( DataItemChangedInfo dici )
			                      {
				                      // Uses ordinal string equality, so names differing only in
				                      // case count as different items.
				                      return dici.DataItem == dataItem;
			                      } );
		}
	}

	//-------------------------------------------------------------------------
	[global::System.AttributeUsage( System.AttributeTargets.Assembly,
	                                AllowMultiple = true )]
	public sealed class PublishEventAttribute : Attribute
	{
		//---------------------------------------------------------------------
		const string STRING_RESOURCE_NAME = "Language";

		readonly string _descriptionKey;
		readonly string _name;
		readonly string _eventId;
		readonly ResourceManager _rm;

		//---------------------------------------------------------------------
		public PublishEventAttribute( string eventId, string name,
		                              string description, string typeName )
			: this( eventId, name, description, Type.GetType( typeName, true ) )
		{
		}

		public PublishEventAttribute( string eventId, string name,
		                              string description, Type resourceType )
			: this( eventId, name, description, resourceType, STRING_RESOURCE_NAME )
		{
		}

		public PublishEventAttribute( string eventId, string name,
		                              string description, Type resourceType,
		                              string resourcesFilename )
		{
			if ( eventId == null )
				throw new ArgumentNullException( "eventId" );

			if ( name == null )
				throw new ArgumentNullException( "name" );

			if ( description == null )
				throw new ArgumentNullException( "description" );

			if ( resourceType == null )
				throw new ArgumentNullException( "resourceType" );

			_eventId = eventId;
			_name = name;
			_descriptionKey = description;

			var asm = Assembly.GetAssembly( resourceType );
			// The resource base name is the assembly's simple name plus the file name; for
			// example, an assembly named X with the default file gives X.Language, and the
			// resources must be embedded in that assembly.
			_rm = new ResourceManager( string.Format( "{0}.{1}",
			                                          asm.GetName().Name,
			                                          resourcesFilename ), asm );
		}

		//---------------------------------------------------------------------
		public string EventId
		{
			get
			{
				return _eventId;
			}
		}

		//---------------------------------------------------------------------
		public string GetDescription( CultureInfo ci )
		{
			if ( _rm != null )
			{
				// Looks up the stored description as a resource key in the given culture, falling
				// back through parent cultures as ResourceManager does; a key that is not found
				// returns null rather than the key itself.
				return _rm.GetString( _descriptionKey, ci );
			}
			return _descriptionKey;
		}

		//---------------------------------------------------------------------
		public string GetName( CultureInfo ci )
		{
			if ( _rm != null )
			{
				return _rm.GetString( _name, ci );
			}
			return _name;
		}
	}

	//-------------------------------------------------------------------------
	public class ErrorOrWarningEventArgs : EventArgs
	{
		readonly List<ICmdMsg> _statusMsgs = new List<ICmdMsg>();

		public ErrorOrWarningEventArgs( ICmdMsg message )
		{
			if ( message == null )
				throw new ArgumentNullException( "message" );

			_statusMsgs.Add( message );
		}

		public ErrorOrWarningEventArgs( IEnumerable<ICmdMsg> messages )
		{
			if ( messages == null )
				throw new ArgumentNullException( "messages" );

			// Copies the messages at construction, so later changes to the source sequence do not
			// affect these arguments; null elements are not filtered.
			_statusMsgs.AddRange( messages );
		}

		public ReadOnlyCollection<ICmdMsg> StatusMessages
		{
			get
			{
				return new ReadOnlyCollection<ICmdMsg>( _statusMsgs );
			}
		}
	}

	//-------------------------------------------------------------------------
	public class ArchivedEventArgs : EventArgs
	{
		readonly string _archiveName;

		public ArchivedEventArgs( string archiveName )
		{
			if ( archiveName == null )
				throw new ArgumentNullException( "archiveName" );

			_archiveName = archiveName;
		}

		public string ArchiveName
		{
			get{ return _archiveName; }
		}
	}
}
