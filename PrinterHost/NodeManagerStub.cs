/*
 * Implements INodeManager with one working member. GetPlugInUIFactory passes the URI to
 * PlugInFactoryProvider together with TypeProvider.Instance and returns its answer. Every other
 * member throws NotImplementedException, including the plug-in list, node creation, snapshots,
 * both LookUp overloads, removal, and the Nodes, Count and Instances properties. Code that
 * receives this object may safely ask only for a plug-in UI factory.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using GARMETEC.Service.Core.Utilities;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices;
using GARMETEC.PlugIns;

namespace PrinterHost {
    class NodeManagerStub : INodeManager {
        #region IPlugInFactoryProvider Members

        public string GetPlugInUIFactory(string uri) {
            // The URI is passed through unchanged, so the answer depends entirely on
            // PlugInFactoryProvider and the types TypeProvider knows.
            return PlugInFactoryProvider.GetPlugInUIFactory(TypeProvider.Instance, uri);
        }

        #endregion

        #region IPlugInInfoProvider Members

        public PlugInInfo[] GetInstalledPlugIns(System.Globalization.CultureInfo info) {
            // Throws for every culture, so the installed plug-ins cannot be listed through this
            // object.
            throw new NotImplementedException();
        }

        #endregion

        #region IBasicPlugInManager<INode> Members

        public INode Create(string description, string URI, string connectionID, IDictionary properties) {
            throw new NotImplementedException();
        }

        public NodeSnapshotCollection GetAllSnapshots(NodeSnapshotHint hint) {
            throw new NotImplementedException();
        }

        public NodeSnapshot GetSnapshot(INode node, NodeSnapshotHint hint) {
            throw new NotImplementedException();
        }

        public INode LookUp(string name) {
            throw new NotImplementedException();
        }

        public INode LookUp(Guid nodeID) {
            throw new NotImplementedException();
        }

        public INode[] Nodes {
            get { throw new NotImplementedException(); }
        }

        public bool Remove(INode node) {
            throw new NotImplementedException();
        }

        #endregion

        #region IBasicManager<INode> Members

        public int Count {
            get { throw new NotImplementedException(); }
        }

        public INode[] Instances {
            get { throw new NotImplementedException(); }
        }

        #endregion
    }
}
