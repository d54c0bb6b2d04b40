using System.Collections.Generic;
using System.Reflection;
using Elvavo.RxControls.Data.Entity;

namespace Elvavo.RxEntityFramework.V2.Query
{
    /// <summary>
    /// A single node in the join path tree (e.g. P.M1.M2 registers 3 nodes)
    /// </summary>
    public sealed class JoinPathNode
    {
        /// <summary>
        /// Create a new join path node
        /// </summary>
        /// <param name="segment">Property name at this level</param>
        /// <param name="fullPath">Full path from root (e.g. M1.M2)</param>
        /// <param name="alias">SQL alias for this table (e.g. P1)</param>
        /// <param name="property">Property info for this relation</param>
        /// <param name="joinAttribute">Join attribute metadata</param>
        /// <param name="parent">Parent node in the path tree</param>
        public JoinPathNode(string segment, string fullPath, string alias,
            PropertyInfo property, EntityJoinAttribute joinAttribute, JoinPathNode parent)
        {
            // Alias is assigned by JoinPathRegistry in registration order (P1, P2, ...); P0 is
            // never used here because the renderer reserves it for the root table.
            this.Segment = segment;
            this.FullPath = fullPath;
            this.Alias = alias;
            this.Property = property;
            this.JoinAttribute = joinAttribute;
            // A null parent marks a first-level relation, which the renderer joins from the root
            // alias P0.
            this.Parent = parent;
            // Starts empty and is filled only by JoinPathRegistry when a deeper path through this
            // node is first registered.
            this.Children = new Dictionary<string, JoinPathNode>();
        }

        /// <summary>
        /// Property name segment at this level
        /// </summary>
        public string Segment { get; private set; }

        /// <summary>
        /// Full dot-separated path from root
        /// </summary>
        public string FullPath { get; private set; }

        /// <summary>
        /// SQL table alias for this join
        /// </summary>
        public string Alias { get; private set; }

        /// <summary>
        /// Property info for the navigation property
        /// </summary>
        public PropertyInfo Property { get; private set; }

        /// <summary>
        /// Join attribute metadata (mapping, target filters)
        /// </summary>
        public EntityJoinAttribute JoinAttribute { get; private set; }

        /// <summary>
        /// Parent node in the path tree
        /// </summary>
        public JoinPathNode Parent { get; private set; }

        /// <summary>
        /// Child nodes keyed by property name
        /// </summary>
        public Dictionary<string, JoinPathNode> Children { get; private set; }
    }
}
