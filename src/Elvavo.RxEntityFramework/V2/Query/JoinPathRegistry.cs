using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Elvavo.RxControls.Data.Entity;

namespace Elvavo.RxEntityFramework.V2.Query
{
    /// <summary>
    /// V2 uses a typed join registry instead of legacy include-list strings
    /// </summary>
    public sealed class JoinPathRegistry
    {
        private readonly Type _rootType;
        /// <summary>
        /// Keys are full dot paths compared ordinally, so "m1.m2" and "M1.M2" are separate entries.
        /// </summary>
        private readonly Dictionary<string, JoinPathNode> _nodes = new Dictionary<string, JoinPathNode>(StringComparer.Ordinal);
        /// <summary>
        /// Each node is appended only after its parent, so iterating this list always declares a
        /// parent alias before any child joins from it.
        /// </summary>
        private readonly List<JoinPathNode> _orderedNodes = new List<JoinPathNode>();
        /// <summary>
        /// Starts at 1 because P0 is the alias the renderer gives the root table.
        /// </summary>
        private int _nextAlias = 1;

        /// <summary>
        /// Create a join registry for a query root type
        /// </summary>
        /// <param name="rootType">Root entity type</param>
        public JoinPathRegistry(Type rootType)
        {
            _rootType = rootType;
        }

        /// <summary>
        /// All registered join nodes in order
        /// </summary>
        public IEnumerable<JoinPathNode> OrderedNodes
        {
            get { return _orderedNodes; }
        }
        /// <summary>
        /// Register a typed join path and return its leaf node
        /// 将一条类型化的属性路径注册为 AST Join 节点
        /// </summary>
        /// <param name="properties">Property path from root to leaf</param>
        /// <returns>Leaf node (e.g. P for Info.P)</returns>
        public JoinPathNode Register(IReadOnlyList<PropertyInfo> properties)
        {
            if (properties == null || properties.Count == 0)
            {
                throw new InvalidOperationException("Join path cannot be empty.");
            }

            // 从根实体开始逐段解析
            Type currentType = _rootType;
            JoinPathNode parent = null;
            List<string> segments = new List<string>();

            for (int i = 0; i < properties.Count; i++)
            {
                PropertyInfo property = properties[i];

                // Re-resolve the property on the current type when its declaring type does not match
                if (property.DeclaringType != null && !property.DeclaringType.IsAssignableFrom(currentType))
                {
                    property = currentType.GetProperty(property.Name);
                }

                if (property == null)
                {
                    throw new InvalidOperationException("Join path property could not be resolved.");
                }

                // 该段必须是带 EntityJoinAttribute 标记的关联属性
                List<EntityJoinAttribute> joinAttributes = EntityHelper.GetPropJoinInfo(property);
                // Only the first attribute is kept on the node; any others on the property are
                // ignored.
                if (joinAttributes == null || joinAttributes.Count == 0)
                {
                    throw new InvalidOperationException(string.Format("Property '{0}' is not a join path.", property.Name));
                }

                // string and byte[] implement IEnumerable but are treated as scalar values, not
                // collection joins.
                if (IsCollectionType(property.PropertyType))
                {
                    throw new InvalidOperationException(string.Format("Collection join '{0}' is not supported in V2 yet.", property.Name));
                }

                // Segments accumulate across iterations, so with M1 then M2 the second full path
                // is "M1.M2".
                segments.Add(property.Name);
                string fullPath = string.Join(".", segments.ToArray());
                JoinPathNode node;
                // 相同路径只注册一次，避免重复 LEFT JOIN
                if (!_nodes.TryGetValue(fullPath, out node))
                {
                    node = new JoinPathNode(property.Name, fullPath, "P" + _nextAlias, property, joinAttributes[0], parent);
                    _nextAlias++;
                    _nodes.Add(fullPath, node);
                    _orderedNodes.Add(node);
                    if (parent != null)
                    {
                        parent.Children[property.Name] = node;
                    }
                }

                parent = node;
                // The next segment is resolved against this relation's property type.
                currentType = property.PropertyType;
            }

            // The loop ran at least once, so parent is the leaf node and never null here.
            return parent;
        }

        /// <summary>
        /// Check if a join path is registered
        /// </summary>
        /// <param name="path">Dot-separated join path (e.g. P)</param>
        /// <returns>True if the path is registered</returns>
        public bool IsJoined(string path)
        {
            return _nodes.ContainsKey(path);
        }

        /// <summary>
        /// Get a registered node or throw if not found
        /// </summary>
        /// <param name="path">Dot-separated join path</param>
        /// <returns>Join path node</returns>
        public JoinPathNode GetRequired(string path)
        {
            JoinPathNode node;
            if (!_nodes.TryGetValue(path, out node))
            {
                throw new InvalidOperationException(string.Format(
                    "Join path '{0}' must be registered before it can be used in Where.", path));
            }

            return node;
        }

        private static bool IsCollectionType(Type type)
        {
            return type != typeof(string)
                && typeof(System.Collections.IEnumerable).IsAssignableFrom(type)
                && type != typeof(byte[]);
        }
    }
}
