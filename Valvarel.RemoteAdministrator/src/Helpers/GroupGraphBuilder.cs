using System;
using System.Collections.Generic;
using System.Linq;
using Valvarel.RemoteAdministrator.Models;

namespace Valvarel.RemoteAdministrator.Graphs
{
    /// <summary>
    /// One group in the tree that GroupGraphBuilder makes. Id is nullable like Device.GroupId, so
    /// the Ids of a subtree match devices directly; the root holds no group and a null Id, so the
    /// whole tree also takes in the devices that are in no group.
    /// </summary>
    public class GroupGraphNode
    {
        public Guid? Id { get; set; }
        public Group Group { get; set; }
        public List<GroupGraphNode> Children { get; } = new List<GroupGraphNode>();

        /// <summary>
        /// Depth-first search of this node and its descendants; null when no node has the Id.
        /// </summary>
        public GroupGraphNode FindRecursive(Guid id)
        {
            if (Id == id)
                return this;

            return Children.Select(x => x.FindRecursive(id)).FirstOrDefault(x => x != null);
        }

        /// <summary>
        /// This node followed by every node below it, depth first.
        /// </summary>
        public IEnumerable<GroupGraphNode> DescendantsAndSelf()
        {
            return new[] { this }.Concat(Children.SelectMany(x => x.DescendantsAndSelf()));
        }
    }

    /// <summary>
    /// Builds the group tree from a flat list of groups linked by ParentId.
    /// </summary>
    public class GroupGraphBuilder
    {
        /// <summary>
        /// Returns a root node whose children are the groups with no parent (or a parent missing
        /// from the list); each group hangs under its parent, children in Ordinal order.
        /// </summary>
        public GroupGraphNode Build(IEnumerable<Group> groups)
        {
            var root = new GroupGraphNode();
            var nodes = groups.OrderBy(x => x.Ordinal).Select(x => new GroupGraphNode { Id = x.Id, Group = x }).ToList();
            var nodesById = nodes.ToDictionary(x => x.Group.Id);

            foreach (var node in nodes)
            {
                var parent = node.Group.ParentId.HasValue && nodesById.TryGetValue(node.Group.ParentId.Value, out var found) ? found : root;
                parent.Children.Add(node);
            }

            return root;
        }
    }
}
