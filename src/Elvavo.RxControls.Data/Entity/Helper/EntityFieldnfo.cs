/*
 * Describes one entity property as a column and is filled by GetEntityFieldInfo. With the
 * defaults, a property without attributes is written on both insert and update, and has no DB
 * fallback values and no joins.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Elvavo.RxControls.Data.Entity
{
    /// <summary>
    /// Entity 속성(컬럼) 정보
    /// </summary>
    public class EntityFieldnfo
    {
        public PropertyInfo Property { get; set; }
        public string ColumnName { get; set; }
        public Type ColumnType { get; set; }
        public bool IsKey { get; set; }
        public bool IsDbIdendtityKey { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsSystemField { get; set; }
        public DbApplyActionAttribute DbApplyAction { get; set; } = new DbApplyActionAttribute();
        public List<DbValueAttribute> DbValues { get; set; } = new List<DbValueAttribute>();
        public List<EntityJoinAttribute> EntityJoinItems { get; set; } = new List<EntityJoinAttribute>();
    }
}
