/*
 * Saves and restores a TreeView's selected node and its set of expanded nodes, identifying each
 * node by its FullPath string. Saving walks the whole tree recursively and collects the expanded
 * paths. Restoring collapses everything, expands each node whose path appears in the sorted saved
 * list, and then reselects the saved node by path.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Windows.Forms;

namespace GARMETEC.NGW.Services.Settings
{
	public class TreeViewPersistenceLogic : IControlPersister
	{
		public TreeViewPersistenceLogic() {}

		public IDictionary GetPersistedProperties(Control control)
		{
			ListDictionary ld = new ListDictionary();
			
			if (control == null)
				return ld;

			TreeView tv = control as TreeView;
			if (tv == null)
				return ld;

			// No selection is stored as an empty string.
			ld[SELECTED_NODE] = ((tv.SelectedNode != null) ? tv.SelectedNode.FullPath : string.Empty);
			ld[EXPANDED_NODES] = GetExpandedNodes(tv);

			return ld;
		}

		public void SetPersistedProperties(Control control, IDictionary props)
		{
			if (control == null)
				return;

			TreeView tv = control as TreeView;
			if (tv == null)
				return;

			tv.BeginUpdate();
			
			try {
				if (props.Contains(EXPANDED_NODES))
				{
					string[] expandNodes = props[EXPANDED_NODES] as string[];
					if (expandNodes != null)
					{
						// Sorting is required because ExpandNodes looks up paths with
						// Array.BinarySearch, which needs ascending order under the same default
						// comparer.
						Array.Sort(expandNodes);
						tv.CollapseAll();
						ExpandNodes(tv.Nodes, expandNodes);
					}
				}
				
				if (props.Contains(SELECTED_NODE))
				{
					string selectedNode = props[SELECTED_NODE] as string;
					if (selectedNode != null)
					{
						// A path that no longer exists in the tree sets SelectedNode to null.
						tv.SelectedNode = FindNode(tv.Nodes, selectedNode);
					}
				}
			}
			finally {
				tv.EndUpdate();
			}
		}

		public string TypeName {
			get { return typeof(System.Windows.Forms.TreeView).FullName; }
		}

		private TreeNode FindNode(TreeNodeCollection nodes, string fullPath)
		{
			foreach(TreeNode n in nodes)
			{
				// Search is depth-first, so if two nodes share a FullPath the earlier one in tree
				// order is returned.
				if (n.FullPath == fullPath)
					return n;
				else if (n.Nodes.Count > 0)
				{
					TreeNode child = FindNode(n.Nodes, fullPath);
					if (child != null)
						return child;
				}
			}
			return null;
		}

		private string[] GetExpandedNodes(TreeView tv)
		{
			ArrayList expandedNodes = new ArrayList();
			GetExpandedNodes(tv.Nodes, expandedNodes);
	
			return (expandedNodes.ToArray(typeof(string))) as string[];
		}

		private void GetExpandedNodes(TreeNodeCollection nodes, ArrayList fullPaths)
		{
			foreach(TreeNode node in nodes)
			{
				if (node.IsExpanded)
				{
					fullPaths.Add(node.FullPath);
				}

				if (node.Nodes.Count > 0)
					GetExpandedNodes(node.Nodes, fullPaths);
			}
		}

		private void ExpandNodes(TreeNodeCollection nodes, string[] expandedNodes)
		{
			foreach(TreeNode node in nodes)
			{
				if (Array.BinarySearch(expandedNodes, node.FullPath) >= 0)
				{
					node.Expand();
				}

				// Children are visited whether or not their parent was expanded, so saved
				// expansions deep in the tree are restored too.
				if (node.Nodes.Count > 0)
				{
					ExpandNodes(node.Nodes, expandedNodes);
				}
			}
		}

		private const string SELECTED_NODE = "SelectedNode";
		private const string EXPANDED_NODES = "ExpandedNodes";
		private const string CONTROL_VISIBLE = "Visible";
	}
}
