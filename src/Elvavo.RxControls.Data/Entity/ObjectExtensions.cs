/*
 * Reflection helpers that turn entity types into table names and column descriptions. A List<T> is
 * unwrapped to T first, so a collection resolves to its element's table. The other members forward
 * to DataModelConverter or EntityHelper, or wrap one-line checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;

namespace Elvavo.RxControls.Data.Entity
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// TableAttribute 의 스키마와 이름 ([schema].[name] 또는 `schema`.`name`)
        /// </summary>
        public static string GetEntityDbTableName(this Type type, DataBaseTypes dbType)
        {
            if (type.IsGenericList()) type = type.GetGenericArguments()[0];

            // Inherit is false, so a TableAttribute on a base class is ignored and the class name
            // is used.
            var table = type.GetCustomAttribute<TableAttribute>(false);
            string schema = table?.Schema;
            string name = string.IsNullOrEmpty(table?.Name) ? type.Name : table.Name;
            string format = dbType == DataBaseTypes.MySql ? "`{0}`" : "[{0}]";

            // Example: Table("Customer", Schema = "dbo") gives [dbo].[Customer] for MsSql; with no
            // schema and MySql it gives `Customer`.
            return (string.IsNullOrEmpty(schema) ? string.Empty : string.Format(format, schema) + ".") + string.Format(format, name);
        }

        /// <summary>
        /// Entity 컬럼 정보 (all : EntityJoin 탐색 속성 포함)
        /// </summary>
        public static List<EntityFieldnfo> GetEntityFieldInfo(this Type type, bool all = false)
        {
            if (type.IsGenericList()) type = type.GetGenericArguments()[0];

            var result = new List<EntityFieldnfo>();
            foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Only writable properties count: those without a public setter, and indexers, are
                // skipped.
                if (prop.SetMethod == null || !prop.SetMethod.IsPublic || prop.GetIndexParameters().Length > 0) continue;
                // Names on DataModelConverter.IgnoreList are never treated as columns.
                if (DataModelConverter.IgnoreList.Contains(prop.Name)) continue;

                var joins = EntityHelper.GetPropJoinInfo(prop);
                // A property with EntityJoin attributes is a navigation property, not a column. It
                // is listed only when all is true, and its joins go in EntityJoinItems.
                if (joins.Count > 0 && !all) continue;

                // Only DatabaseGeneratedOption.Identity sets IsDbIdendtityKey; Computed or None
                // leave it false.
                var generated = prop.GetCustomAttribute<DatabaseGeneratedAttribute>();
                result.Add(new EntityFieldnfo
                {
                    Property = prop,
                    ColumnName = prop.Name,
                    ColumnType = prop.PropertyType,
                    IsKey = prop.GetCustomAttribute<KeyAttribute>() != null,
                    IsDbIdendtityKey = generated != null && generated.DatabaseGeneratedOption == DatabaseGeneratedOption.Identity,
                    IsReadOnly = prop.GetCustomAttribute<ReadOnlyAttribute>()?.IsReadOnly ?? false,
                    IsSystemField = false,
                    DbApplyAction = prop.GetCustomAttribute<DbApplyActionAttribute>() ?? new DbApplyActionAttribute(),
                    DbValues = prop.GetCustomAttributes<DbValueAttribute>().ToList(),
                    EntityJoinItems = joins
                });
            }
            return result;
        }

        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsString(this object value)
        {
            return value is string;
        }

        public static bool IsGenericList(this Type type)
        {
            // Only List<T> counts; arrays, IList<T> and other collections return false and are not
            // unwrapped.
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        public static object CreateGeneric(this Type generic, Type innerType, params object[] args)
        {
            return DataModelConverter.CreateGeneric(generic, innerType, args);
        }

        public static PropertyInfo GetProp(this Type type, string name)
        {
            return EntityHelper.GetProp(type, name);
        }

        public static object GetPropValue(this object obj, string path)
        {
            return EntityHelper.GetPropValue(obj, path);
        }

        /// <summary>
        /// action 이 연결하는 변경 추적 처리기가 이미 entity 에 있는지 확인
        /// </summary>
        public static bool IsEventHandlerRegistered2<T>(this BaseEntity entity, Action<T> action)
        {
            // Compares by action.Method's declaring class, so any handler from the same generic
            // service class counts as registered.
            return entity.IsHandlerRegistered(action.Method);
        }
    }
}
