/*
 * Holds what describes one node (a description, a Guid identifier, a URI and a connection URI) on
 * top of a plug-in property bag that carries its configuration. Every field starts as an empty
 * string or Guid.Empty, so an instance built with the parameterless constructor never returns null
 * from its getters until a setter stores null.
 */
using System;
using System.Collections;

using GARMETEC.Service.Core.Utilities;

namespace GARMETEC.Service.Devices
{
    [Serializable]
    public class NodeInfo : PlugInPropertyBag
    {
        private string _description = string.Empty;
        private string _connectionURI = string.Empty;
        private string _uri = string.Empty;
        private Guid _nodeID = Guid.Empty;

        public NodeInfo()
        {
        }

        public NodeInfo(string description, Guid nodeID, string uri, string connectionURI) : this(description, nodeID, uri, connectionURI, null)
        {
        }

        /// <summary>
        /// A null configuration is replaced with an empty Hashtable before the base constructor
        /// runs, so the three-argument constructor, which passes null, still gives the base a
        /// dictionary to work with.
        /// </summary>
        public NodeInfo(string description, Guid nodeID, string uri, string connectionURI, IDictionary configuration) : base(configuration ?? new Hashtable())
        {
            Description = description;
            NodeID = nodeID;
            URI = uri;
            ConnectionURI = connectionURI;
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public Guid NodeID
        {
            get { return _nodeID; }
            set { _nodeID = value; }
        }

        public string ConnectionURI
        {
            get { return _connectionURI; }
            set { _connectionURI = value; }
        }

        public string URI
        {
            get { return _uri; }
            set { _uri = value; }
        }
    }
}
