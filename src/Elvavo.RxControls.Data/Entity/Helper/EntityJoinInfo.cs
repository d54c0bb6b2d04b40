/*
 * Describes one join: the member expression and property involved, column mappings, path, filter
 * and alias strings.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvavo.RxControls.Data.Entity
{
    public class EntityJoinInfo
    {
        public MemberExpression MemberExp { get; set; }
        public PropertyInfo Property { get; set; }
        public EntityMap[] EntityMapItems { get; set; }
        public List<string> MemberPath { get; set; }
        public string TableJoin { get; set; }
        public string TargetFilter { get; set; }
        public string NameSpace { get; set; }
        public string SourceTableAsName { get; set; }
        public string MemberFullPath { get; set; }
        public string[] JoinColumns { get; set; }

        /// <summary>
        /// Defaults to the literal "[AUTO]", so an unset alias is never null.
        /// </summary>
        public string AsName { get; set; } = "[AUTO]";


    }
}
