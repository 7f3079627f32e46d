using System.Collections;

namespace Syncfusion.TreeView.Engine
{
    /// <summary>
    /// The rows of a tree as shown: every node that is not filtered out and whose ancestors are
    /// all expanded, in display order.
    /// </summary>
    internal class TopLevelNode : IEnumerable<TreeViewNode>
    {
        private TreeViewNodeCollection rootNodes;
        private List<TreeViewNode>? rows;
        private int rowsStamp;

        public TopLevelNode(TreeViewNodeCollection nodes)
        {
            this.rootNodes = nodes;
        }

        /// <summary>
        /// Gets or sets the root nodes the rows are taken from.
        /// </summary>
        public TreeViewNodeCollection RootNodes
        {
            get => this.rootNodes;
            set
            {
                this.rootNodes = value;
                this.rows = null;
            }
        }

        /// <summary>
        /// Gets or sets whether the rows are counted again on the next read.
        /// </summary>
        public bool ResetCache
        {
            get => this.rows == null;
            set
            {
                if (value)
                {
                    this.rows = null;
                }
            }
        }

        public int Count => this.Rows.Count;

        private List<TreeViewNode> Rows
        {
            get
            {
                if (this.rows == null || this.rowsStamp != TreeViewNode.ChangeStamp)
                {
                    this.rows = new List<TreeViewNode>();
                    this.AddRows(this.rootNodes);
                    this.rowsStamp = TreeViewNode.ChangeStamp;
                }

                return this.rows;
            }
        }

        public TreeViewNode this[int index] => this.Rows[index];

        /// <summary>
        /// Gets the row of a node, or -1 when the node is not shown.
        /// </summary>
        public int IndexOf(TreeViewNode? node)
        {
            return node == null ? -1 : this.Rows.IndexOf(node);
        }

        /// <summary>
        /// Gets the row of a node or of a data item, or -1 when it is not shown.
        /// </summary>
        public int IndexOf(object? data)
        {
            if (data is TreeViewNode node)
            {
                return this.IndexOf(node);
            }

            return this.Rows.FindIndex(row => Equals(row.Content, data));
        }

        /// <summary>
        /// Finds the node of a data item anywhere in the tree; with canCreate, child nodes not
        /// built yet are built while searching.
        /// </summary>
        public TreeViewNode? GetNode(object? data, bool canCreate)
        {
            if (data is TreeViewNode node)
            {
                return node;
            }

            return data == null ? null : this.FindNode(this.rootNodes, data, canCreate);
        }

        /// <summary>
        /// Drops the cached rows and row counts of the whole tree.
        /// </summary>
        public void SetDirty()
        {
            this.rows = null;
            SetDirty(this.rootNodes);
        }

        /// <summary>
        /// Inserts a node among the children of its parent node, or among the root nodes.
        /// </summary>
        public void Insert(int index, TreeViewNode node)
        {
            var nodes = node.ParentNode?.ChildNodes ?? this.rootNodes;
            nodes.Insert(Math.Clamp(index, 0, nodes.Count), node);
        }

        /// <summary>
        /// Removes a node from the collection that holds it.
        /// </summary>
        public bool Remove(TreeViewNode node)
        {
            var nodes = node.Owner ?? node.ParentNode?.ChildNodes ?? this.rootNodes;
            return nodes.Remove(node);
        }

        public IEnumerator<TreeViewNode> GetEnumerator()
        {
            return this.Rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        private static void SetDirty(TreeViewNodeCollection nodes)
        {
            foreach (var node in nodes)
            {
                node.SetDirty();
                SetDirty(node.ChildNodes);
            }
        }

        private void AddRows(TreeViewNodeCollection nodes)
        {
            foreach (var node in nodes)
            {
                if (!node.IsFilteredOut)
                {
                    this.rows!.Add(node);
                }

                if (node.IsExpanded)
                {
                    this.AddRows(node.ChildNodes);
                }
            }
        }

        private TreeViewNode? FindNode(TreeViewNodeCollection nodes, object data, bool canCreate)
        {
            foreach (var node in nodes.ToList())
            {
                if (Equals(node.Content, data))
                {
                    return node;
                }

                if (canCreate && node.ChildNodes.Count == 0)
                {
                    (nodes.View ?? this.rootNodes.View)?.RequestTreeItems(node);
                }

                var found = this.FindNode(node.ChildNodes, data, canCreate);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
