/*
 * Builds one SQL Server SELECT statement from the root type, the join registry and
 * already-translated WHERE fragments. The root table is aliased [P0] and each registered join node
 * becomes a LEFT JOIN under its own alias, in registration order. Registration adds each parent
 * before its children, so every alias is defined before a later join refers to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Elvavo.RxControls.Data.Entity;

namespace Elvavo.RxEntityFramework.V2.Query.Translation
{
    /// <summary>
    /// Result of rendering SQL from the expression tree (SQL string + typed params)
    /// </summary>
    public sealed class SqlRenderResult
    {
        /// <summary>
        /// Create an empty render result
        /// </summary>
        public SqlRenderResult()
        {
            // Parameters starts as an empty list, so it is never null even when no values are
            // added.
            this.Parameters = new List<object>();
        }

        /// <summary>
        /// Rendered SqlServer SQL text
        /// </summary>
        public string Sql { get; set; }

        /// <summary>
        /// typed object parameter list
        /// </summary>
        public List<object> Parameters { get; private set; }
    }

    internal sealed class SqlServerQueryRenderer
    {
        private readonly Type _rootType;
        private readonly JoinPathRegistry _joinRegistry;

        /// <summary>
        /// Initialize SqlServer query renderer with root type and join registry
        /// </summary>
        /// <param name="rootType">Query root entity type</param>
        /// <param name="joinRegistry">Registered join paths</param>
        public SqlServerQueryRenderer(Type rootType, JoinPathRegistry joinRegistry)
        {
            _rootType = rootType;
            _joinRegistry = joinRegistry;
        }

        /// <summary>
        /// Render a complete SELECT statement (SELECT / FROM / JOIN / WHERE)
        /// </summary>
        public SqlRenderResult Render(IEnumerable<string> predicates)
        {
            SqlRenderResult result = new SqlRenderResult();
            StringBuilder builder = new StringBuilder();

            // Only the root table's columns are selected; joined tables take part in ON and WHERE
            // conditions but add no columns to the result.
            builder.Append("SELECT [P0].*");
            builder.AppendLine();
            builder.Append("FROM ");
            builder.Append(ObjectExtensions.GetEntityDbTableName(_rootType, DataBaseTypes.MsSql));
            builder.Append(" AS [P0]");

            foreach (JoinPathNode node in _joinRegistry.OrderedNodes)
            {
                builder.AppendLine();
                builder.Append(RenderJoin(node));
            }

            // Blank fragments are dropped and the rest are joined with AND; Render fills only Sql,
            // so Parameters stays empty here for the caller to fill.
            var whereParts = predicates.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            if (whereParts.Count > 0)
            {
                builder.AppendLine();
                builder.Append("WHERE ");
                builder.Append(string.Join(" AND ", whereParts.ToArray()));
            }

            result.Sql = builder.ToString();
            return result;
        }

        private string RenderJoin(JoinPathNode node)
        {
            Type targetType = node.Property.PropertyType;
            string targetTable = ObjectExtensions.GetEntityDbTableName(targetType, DataBaseTypes.MsSql);
            // A first-level join starts from the root [P0]; deeper joins start from their parent
            // node's alias.
            string sourceAlias = node.Parent == null ? "P0" : node.Parent.Alias;

            List<string> conditions = new List<string>();
            foreach (EntityMap map in ParseMaps(node.JoinAttribute.Mapping))
            {
                // Example: mapping "Id = ParentId" for node P1 under the root gives "[P0].[Id] =
                // [P1].[ParentId]".
                conditions.Add("[" + sourceAlias + "].[" + map.SourceColumn + "] = [" + node.Alias + "].[" + map.TargetColumn + "]");
            }

            if (!string.IsNullOrEmpty(node.JoinAttribute.TargetFilter))
            {
                // The "[AUTO]" placeholder in the attribute's filter is replaced by this join's
                // alias, so "[AUTO].[Deleted] = 0" becomes "[P1].[Deleted] = 0".
                conditions.Add(node.JoinAttribute.TargetFilter.Replace("[AUTO]", "[" + node.Alias + "]"));
            }

            return "LEFT JOIN " + targetTable + " AS [" + node.Alias + "] ON " + string.Join(" AND ", conditions.ToArray());
        }

        private static IEnumerable<EntityMap> ParseMaps(string[] mappings)
        {
            foreach (string mapping in mappings)
            {
                // Each mapping must contain exactly one "="; because this method yields lazily, a
                // bad mapping throws only while RenderJoin enumerates it.
                string[] parts = mapping.Split('=');
                if (parts.Length != 2)
                {
                    throw new InvalidOperationException("Join mapping must be in 'Source = Target' format.");
                }

                yield return new EntityMap
                {
                    SourceColumn = parts[0].Trim(),
                    TargetColumn = parts[1].Trim(),
                    FilterType = FilterTypes.Equle
                };
            }
        }
    }
}
