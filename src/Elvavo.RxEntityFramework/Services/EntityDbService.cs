/*
 * Builds SQL statement text for SELECT, INSERT, UPDATE and DELETE against the table mapped to an
 * entity type T, in either a SQL Server or a MySQL dialect. The constructor reads table and view
 * attributes and field metadata once. Each public query method first calls RefreshTableName to
 * quote the table name for the requested dialect, then builds the statement by string
 * concatenation. Callers fill Filters, ModelContainList and DbOrderBy before calling
 * GetQuerySelect. The insert and update-with-item methods reuse GetQuerySelect to append a
 * reselect of the affected row. The INSERT prefix and column list are cached in private fields and
 * cleared when the dialect changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Reflection;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.InteropServices;
using Elvavo.RxControls.Data.Entity;
using Elvavo.RxControls.Data;

namespace Elvavo.RxEntityFramework
{
    /// <summary>
    /// T must derive from BaseEntity, whose __IsNew, __IsUpdate and __UpdateFields members decide
    /// whether insert or update text is produced. An instance holds mutable per-query state
    /// (filters, joins, ordering, insert caches), so its output depends on what earlier callers
    /// left in it.
    /// </summary>
    public class EntityDbService<T> where T : BaseEntity
    {

        /// <summary>
        /// A stored value of zero reads back as 8192, so 0 means the default. The value becomes
        /// TOP(n) on SQL Server and LIMIT n on MySQL.
        /// </summary>
        public int TopCount { get { return _top == 0 ? 8192 : _top; } set { _top = value; } }
        /// <summary>
        /// Quoted and optionally schema-qualified. RefreshTableName rebuilds it at the start of
        /// every query method, so a value assigned by a caller is overwritten.
        /// </summary>
        public string DbTableName { get; set; }

        /// <summary>
        /// Holds the dialect of the last query built. RefreshTableName compares against it to clear
        /// the insert caches, and EscapeQueryText reads it to pick escaping rules.
        /// </summary>
        public DataBaseTypes DbType { get; set; } = DataBaseTypes.MsSql;

        /// <summary>
        /// Unquoted name taken from TableAttribute.Name, or the type name when the attribute is
        /// absent.
        /// </summary>
        public string TableName { get; set; }
        /// <summary>
        /// sql join table as name
        /// </summary>

        public string TableAsName { get; set; }

        /// <summary>
        /// When set, GetQuerySelect writes it unquoted in FROM in place of DbTableName. INSERT,
        /// UPDATE and DELETE still target DbTableName.
        /// </summary>
        public string SelectViewTable { get; set; }
        /// <summary>
        /// Stays null when T has no TableAttribute, and then no schema prefix is written.
        /// </summary>
        public string TableSchema { get; set; }

        private int _top { get; set; } = 8192;
        private IEnumerable<PropertyInfo> Fields { get; set; } = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(x => !DataModelConverter.IgnoreList.Contains(x.Name) && x.GetMethod.IsVirtual.Equals(false)).ToList();

        /// <summary>
        /// Each entry adds one " AND ..." term after WHERE 1=1 in GetQuerySelect.
        /// </summary>
        public List<EntityFilterInfo> Filters { get; set; } = new List<EntityFilterInfo>();
        /// <summary>
        /// Each entry adds a JOIN clause, its ON conditions and the joined entity's columns aliased
        /// as AsName_Property.
        /// </summary>
        public List<EntityJoinInfo> ModelContainList { get; set; } = new List<EntityJoinInfo>();
        /// <summary>
        /// Rendered in list order as alias-qualified Property.Name followed by OrderByType.
        /// </summary>
        public List<EntityFilterInfo> DbOrderBy { get; set; } = new List<EntityFilterInfo>();

        /// <summary>
        /// The order of this list fixes the SELECT column order and the INSERT column order.
        /// </summary>
        public List<EntityFieldnfo> EntityFields { get; set; } = new List<EntityFieldnfo>();

        public List<EntityFieldnfo> EntityAllFields { get; set; } = new List<EntityFieldnfo>();

        /// <summary>
        /// Rebuilt as a new list on every access. These fields form the WHERE clause of update,
        /// delete and reselect statements.
        /// </summary>
        public List<EntityFieldnfo> EntityKeyFields { get { return EntityFields.Where(x => x.IsKey).ToList(); } }
        /// <summary>
        /// Keys, read-only fields, system fields and fields whose DbApplyAction disallows update
        /// are never written by UPDATE.
        /// </summary>
        public List<EntityFieldnfo> EntityUpdateFields { get { return EntityFields.Where(x => x.IsKey.Equals(false) && x.IsReadOnly.Equals(false) && x.IsSystemField.Equals(false) && x.DbApplyAction.IsUpdate.Equals(true)).ToList(); } }
        /// <summary>
        /// Identity keys are left out because the database generates them; non-identity keys are
        /// still inserted.
        /// </summary>
        public List<EntityFieldnfo> EntityCreateFields { get { return EntityFields.Where(x => x.IsDbIdendtityKey.Equals(false) && x.IsReadOnly.Equals(false) && x.IsSystemField.Equals(false) && x.DbApplyAction.IsNew.Equals(true)).ToList(); } }

        /// <summary>
        /// The attribute lookups use exact type equality, so a subclass of TableAttribute or
        /// EntityViewTableAttribute is not recognised. For example, [Table("Orders", Schema =
        /// "dbo")] yields [dbo].[Orders], and a class Customer with no attribute yields [Customer].
        /// </summary>
        public EntityDbService()
        {
            var et = typeof(T);
            var table = et.GetCustomAttributes(false).FirstOrDefault(x => x.GetType() == typeof(TableAttribute)) as TableAttribute;
            if (table != null)
            {
                TableSchema = table.Schema ?? "";
                // An empty Name is kept here, and the next lines fall back to the type name when
                // building DbTableName.
                TableName = table.Name ?? "";

                var table_name = (!string.IsNullOrEmpty(TableSchema) ? string.Format("[{0}].", TableSchema) : string.Empty);
                table_name += !string.IsNullOrEmpty(TableName) ? string.Format("[{0}]", TableName) : string.Format("[{0}]", typeof(T).Name);

                DbTableName = table_name;
            }
            else
            {
                TableName = typeof(T).Name;
                DbTableName = string.Format("[{0}]", typeof(T).Name);
            }


            var vt = et.GetCustomAttributes(false).FirstOrDefault(x => x.GetType() == typeof(EntityViewTableAttribute)) as EntityViewTableAttribute;
            if (vt != null)
            {
                SelectViewTable = vt.SelectViewTable;
            }

            EntityFields = typeof(T).GetEntityFieldInfo();
            EntityAllFields = typeof(T).GetEntityFieldInfo(true);

            // Fixed alias of the main table in every statement, so join aliases in
            // ModelContainList must differ from "P0".
            TableAsName = "P0";
        }

        /// <summary>
        /// Rewrites DbTableName with backticks for MySQL and brackets otherwise. For example,
        /// schema "dbo" and name "Orders" give `dbo`.`Orders` on MySQL.
        /// </summary>
        private void RefreshTableName(DataBaseTypes type)
        {
            // The comparison must come before DbType is assigned on the next line, or it could
            // never detect a change. The cached INSERT text is quoted for the old dialect.
            if (this.DbType != type) _query_start = _query_columns = null;
            this.DbType = type;
            if (type == DataBaseTypes.MySql)
            {
                var table_name = (!string.IsNullOrEmpty(TableSchema) ? string.Format("`{0}`.", TableSchema) : string.Empty);
                table_name += !string.IsNullOrEmpty(TableName) ? string.Format("`{0}`", TableName) : string.Format("`{0}`", typeof(T).Name);

                DbTableName = table_name;
            }
            else
            {
                var table_name = (!string.IsNullOrEmpty(TableSchema) ? string.Format("[{0}].", TableSchema) : string.Empty);
                table_name += !string.IsNullOrEmpty(TableName) ? string.Format("[{0}]", TableName) : string.Format("[{0}]", typeof(T).Name);

                DbTableName = table_name;
            }
        }


        /// <summary>
        /// The output order is: main columns, join columns, FROM, JOIN clauses, WHERE 1=1 with
        /// filters, ORDER BY, then LIMIT. Pass is_limit false when more WHERE terms will be
        /// appended, because MySQL LIMIT must follow WHERE and is emitted with a closing semicolon.
        /// On SQL Server, TOP is in the head and is always present.
        /// </summary>
        public string GetQuerySelect(DataBaseTypes type, bool is_limit = true)
        {
            RefreshTableName(type);

            #region query generator
            string query_start = string.Empty;
            var query_where = string.Empty;
            var query_end = string.Empty;
            var query_assignment = string.Empty;
            var query_join = string.Empty;

            var query_columns = new StringBuilder();

            // Main columns are alias-qualified but not renamed, so result columns keep their bare
            // column names.
            for (var i = 0; i < this.EntityFields.Count; i++)
            {
                if (i > 0) query_columns.Append(", ");

                // This checks the parameter while later branches check DbType. The two are equal
                // because RefreshTableName has just assigned it.
                if (type == DataBaseTypes.MySql)
                {

                    query_columns.Append("`" + TableAsName + "`.`" + this.EntityFields[i].ColumnName + "`");
                }
                else
                {
                    query_columns.Append("[" + TableAsName + "].[" + this.EntityFields[i].ColumnName + "]");
                }
            }

            if (this.DbType == DataBaseTypes.MySql)
            {
                query_start = string.Format("SELECT ");
            }
            else
            {
                query_start = string.Format("SELECT TOP({0}) ", TopCount);
            }


            // Iterates a ToList copy of the join list.
            foreach (var item in this.ModelContainList?.ToList())
            {
                var _properties = item.Property.PropertyType.GetEntityFieldInfo();

                var _table_name = item.Property.PropertyType.GetEntityDbTableName(DbType);

                if (DbType == DataBaseTypes.MySql)
                {
                    // TableJoin is written verbatim before the table name, so it must hold the
                    // join keyword text.
                    query_join += string.Format("\n  {0} {1} as `{2}` ON ", item.TableJoin, _table_name, item.AsName);

                }
                else
                {
                    query_join += string.Format("\n  {0} {1} as [{2}] with (nolock) ON ", item.TableJoin, _table_name, item.AsName);
                }

                // Join conditions default to the main alias P0. SourceTableAsName lets a join hang
                // off an earlier join's alias.
                var _sourceAsName = TableAsName;
                if (!string.IsNullOrEmpty(item.SourceTableAsName))
                {
                    _sourceAsName = item.SourceTableAsName;
                }

                // Counts map items so that every ON condition after the first is preceded by " and
                // ".
                var pl = 0;
                foreach (var m in item.EntityMapItems)
                {
                    var _map_source = string.Empty;
                    var _map_target = string.Empty;
                    // A dot marks an already qualified source such as "C.Id", which is used as
                    // written. A bare name is qualified with the source alias. For example, source
                    // "CustomerId", target "Id" and alias "C" with the default filter type give "
                    // [P0].[CustomerId]  =  [C].[Id] ".
                    if (m.SourceColumn.IndexOf('.') != -1)
                    {
                        _map_source = string.Format(" {0} {1} ", m.SourceColumn, ConvertToOperator(m.FilterType));
                    }
                    else
                    {
                        if (this.DbType == DataBaseTypes.MySql)
                        {
                            _map_source = string.Format(" `{0}`.`{1}` {2}", _sourceAsName, m.SourceColumn, ConvertToOperator(m.FilterType));
                        }
                        else
                        {
                            _map_source = string.Format(" [{0}].[{1}] {2}", _sourceAsName, m.SourceColumn, ConvertToOperator(m.FilterType));
                        }
                    }
                    if (m.TargetColumn.IndexOf('.') != -1)
                    {
                        _map_target = string.Format(" {0} ", m.TargetColumn);
                    }
                    else
                    {
                        if (this.DbType == DataBaseTypes.MySql)
                        {
                            _map_target = string.Format(" `{0}`.`{1}` ", item.AsName, m.TargetColumn);
                        }
                        else
                        {
                            _map_target = string.Format(" [{0}].[{1}] ", item.AsName, m.TargetColumn);
                        }

                    }

                    if (pl > 0) query_join += " and ";
                    query_join += _map_source + _map_target;
                    pl++;
                }

                // Appended verbatim as an extra ON condition.
                if (!string.IsNullOrEmpty(item.TargetFilter))
                {
                    query_join += " AND " + item.TargetFilter;
                }

                // The builder already holds the main columns and this indent, so the length check
                // below always adds ", " before each join column.
                query_columns.AppendLine();
                query_columns.Append("               ");
                foreach (var p in _properties)
                {
                    // A null JoinColumns takes every field of the joined type. Otherwise only
                    // names in it are selected, compared case-insensitively.
                    if (item.JoinColumns != null && item.JoinColumns.Contains(p.Property.Name, StringComparer.OrdinalIgnoreCase).Equals(false)) continue;
                    if (query_columns.Length > 0) query_columns.Append(", ");

                    if (this.DbType == DataBaseTypes.MySql)
                    {
                        // Join columns use Property.Name and are renamed alias_name. For example,
                        // join C with property Name gives `C`.`Name` as `C_Name`.
                        query_columns.Append("`" + item.AsName + "`.`" + p.Property.Name + "` as `" + item.AsName + "_" + p.Property.Name + "`");
                    }
                    else
                    {
                        query_columns.Append("[" + item.AsName + "].[" + p.Property.Name + "] as [" + item.AsName + "_" + p.Property.Name + "]");
                    }

                }
            }

            // FROM is appended to the column builder, so the joins concatenated afterwards follow
            // it.
            if (!string.IsNullOrEmpty(this.SelectViewTable))
            {
                if (this.DbType == DataBaseTypes.MySql)
                {
                    query_assignment = string.Format("\n  FROM {0} as `{1}` ", SelectViewTable, TableAsName);
                    query_columns.Append(query_assignment);
                }
                else
                {
                    // with (nolock) is a SQL Server table hint; MySQL gets no hint.
                    query_assignment = string.Format("\n  FROM {0} as [{1}] with (nolock) ", SelectViewTable, TableAsName);
                    query_columns.Append(query_assignment);
                }
            }
            else
            {
                if (this.DbType == DataBaseTypes.MySql)
                {
                    query_assignment = string.Format("\n  FROM {0} as `{1}` ", DbTableName, TableAsName);
                    query_columns.Append(query_assignment);
                }
                else
                {
                    query_assignment = string.Format("\n  FROM {0} as [{1}] with (nolock) ", DbTableName, TableAsName);
                    query_columns.Append(query_assignment);
                }
            }


            query_start += query_columns.ToString();
            query_start += query_join;

            // The always-true 1=1 lets every filter start with " AND " without first-term
            // handling.
            query_where = "\n WHERE 1=1 ";
            foreach (var filter in this.Filters?.ToList())
            {
                query_end += " AND ";
                // Raw custom filters contribute only their text, with no column or operator.
                if (filter.IsRawCustomFilter)
                {
                    query_end += filter.CustomFilterString;
                    continue;
                }

                string strFilter = string.Empty;
                // A member expression whose owner type is not T points into a joined entity and
                // must be qualified with that join's alias.
                if (filter.MemberExp != null)
                {
                    var member = filter.MemberExp;

                    var _type = member.Expression.Type;
                    if (typeof(T) != _type)
                    {
                        var expString = member.ToString();

                        // Takes the text between the first and last dot. For "x.Customer.Name",
                        // the first dot is at 1 and the last at 10, giving Substring(2, 8) =
                        // "Customer".
                        var partName = expString.Substring(expString.IndexOf('.') + 1, expString.LastIndexOf('.') - expString.IndexOf('.') - 1);

                        // Matches a join by its Property name first, then by its NameSpace.
                        var entityMap = this.ModelContainList.Where(x => x.Property.Name.Equals(partName)).FirstOrDefault();
                        if(entityMap==null) entityMap = this.ModelContainList.Where(x => x.NameSpace != null && x.NameSpace.Equals(partName)).FirstOrDefault();
                        // With no matching join, the always-true " 2 = 2" takes the filter's
                        // place, so the filter has no effect.
                        if(entityMap==null)
                        {
                            query_end += " 2 = 2";
                            continue;
                        }

                        if (DbType == DataBaseTypes.MySql)
                        {
                            strFilter += string.Format("`{1}`.`{0}`", member.Member.Name, entityMap.AsName);
                        }
                        else
                        {
                            strFilter += string.Format("[{1}].[{0}]", member.Member.Name, entityMap.AsName);
                        }
                    }
                    else
                    {
                        if (this.DbType == DataBaseTypes.MySql)
                        {
                            strFilter += string.Format("`{1}`.`{0}`", member.Member.Name, TableAsName);

                        }
                        else
                        {
                            strFilter += string.Format("[{1}].[{0}]", member.Member.Name, TableAsName);

                        }
                    }


                }
                else if (filter.Property != null)
                {
                    // Property filters are always qualified with the main table alias.
                    var member = filter.Property;
                    if (this.DbType == DataBaseTypes.MySql)
                    {
                        strFilter += string.Format("`{1}`.`{0}`", member.Name, TableAsName);
                    }
                    else
                    {
                        strFilter += string.Format("[{1}].[{0}]", member.Name, TableAsName);
                    }

                }

                var _op = string.Empty;
                string _value = string.Empty;
                // A non-raw filter with CustomFilterString gets the column prefix followed
                // directly by that text with no operator, so the text must supply its own
                // operator.
                if (string.IsNullOrEmpty(filter.CustomFilterString))
                {
                    _op = ConvertToOperator(filter.FilterType);

                    var l = string.Empty;
                    var r = string.Empty;
                    // Like and nLike wrap the value in % on both sides, bLike puts % only in
                    // front, and aLike only behind. For example, "abc" with bLike becomes '%abc'.
                    if (filter.FilterType == FilterTypes.Like || filter.FilterType == FilterTypes.nLike)
                    {
                        l = "%";
                        r = "%";
                    }
                    else if (filter.FilterType == FilterTypes.bLike)
                    {
                        l = "%";
                    }
                    else if (filter.FilterType == FilterTypes.aLike)
                    {
                        r = "%";
                    }

                    // _op is passed by reference because a DateTime value of "sql:null" switches
                    // the operator to " is ".
                    _value = GetFilterValue(filter, filter.ParamA, l, r, ref _op);
                    // Between appends the second value. For example, ints 10 and 20 give " BETWEEN
                    // 10 AND 20".
                    if (filter.FilterType == FilterTypes.Between)
                    {
                        _value += " AND " + GetFilterValue(filter, filter.ParamB, l, r, ref _op);
                    }

                }
                else
                {
                    _value = filter.CustomFilterString;
                }

                query_end = query_end + strFilter + _op + _value;


            }
            #endregion
            #region string builder
            var sb = new StringBuilder();
            sb.Append(query_start);
            sb.Append(query_where);
            sb.Append(query_end);

            // Column names here come from item.Property, so each order entry needs a Property.
            if (this.DbOrderBy.Count > 0)
            {
                string orderBySql = "";
                foreach (var item in DbOrderBy)
                {
                    if (orderBySql.Length > 0) orderBySql += ", ";

                    if (this.DbType == DataBaseTypes.MySql)
                    {
                        orderBySql += string.Format("{2}.{0} {1}", item.Property.Name, item.OrderByType, TableAsName);
                    }
                    else
                    {
                        orderBySql += string.Format("[{2}].[{0}] {1}", item.Property.Name, item.OrderByType, TableAsName);
                    }
                }
                sb.Append(string.Format("\n  ORDER BY {0}", orderBySql));
            }


            // Only MySQL gets LIMIT, and only when requested. SQL Server already limits through
            // TOP in the head.
            if (this.DbType == DataBaseTypes.MySql && is_limit)
            {
                sb.Append(string.Format(" LIMIT {0};", TopCount));
            }

            _getQuerySelect = sb.ToString();
            #endregion

            return sb.ToString();
        }


        /// <summary>
        /// 필터 값을 SQL 값으로 (Between 은 두 값 모두)
        /// </summary>
        private string GetFilterValue(EntityFilterInfo filter, object param, string l, string r, ref string _op)
        {
            // The value type comes from filter.Property, so Property must be set even for filters
            // built from MemberExp.
            string _value = string.Empty;
            // Booleans become 1 or 0. Null gives 0, any casing of "true" gives 1, and anything
            // else gives 0. Wildcards are ignored for booleans.
            if (filter.Property.PropertyType == typeof(bool?) || Type.GetTypeCode(filter.Property.PropertyType) == TypeCode.Boolean)
            {
                if (param == null) _value = "0";
                else
                {
                    var val = (param.ToString().ToUpper() == "TRUE" ? 1 : 0);
                    _value = string.Format("{0}", val);
                }
            }
            else if (filter.Property.PropertyType == typeof(DateTime?) || Type.GetTypeCode(filter.Property.PropertyType) == TypeCode.DateTime)
            {
                // A string starting with "sql:" is passed through as raw SQL without the prefix.
                // "sql:null" yields null, and the operator becomes " is ".
                if (param is String s && s.StartsWith("sql:"))
                {
                    _value = s.Replace("sql:", "");
                    if (_value == "null") _op = " is ";
                }
                else if (param == null)
                {
                    // Null and unrecognised values become a fixed quoted sentinel date literal.
                    _value = "'1900-01-01 00:00:00'";
                }
                else if (param is DateTime dt)
                {
                    // DateTime values are quoted with millisecond precision in yyyy-MM-dd
                    // HH:mm:ss.fff form.
                    _value = string.Format("'{0}'", dt.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                }
                else if (param is string s2)
                {
                    _value = string.Format("'{0}'", EscapeQueryText(s2));
                }
                else
                {
                    _value = "'1900-01-01 00:00:00'";
                }
            }
            else
            {
                // For In and nIn, param must be an IEnumerable<string>; any other type throws
                // InvalidCastException. An empty list renders (null). Otherwise items are trimmed,
                // escaped and quoted, so {"a", " b"} gives ('a', 'b').
                if (filter.FilterType == FilterTypes.In || filter.FilterType == FilterTypes.nIn)
                {
                    var list = (IEnumerable<string>)param;
                    string values = string.Empty;
                    if (list.Count() == 0)
                    {
                        _value = string.Format("(null)");
                    }
                    else
                    {
                        foreach (var item in list)
                        {
                            if (values != string.Empty) values += ", ";

                            values += string.Format("'{0}'", EscapeQueryText(item.Trim()));
                        }
                        _value = string.Format("({0})", values);
                    }
                }
                else if (param != null && Type.GetTypeCode(param.GetType()) == TypeCode.String)
                {
                    string val = (string)param;
                    if (!string.IsNullOrEmpty(val))
                    {
                        val = EscapeQueryText(val);
                    }

                    _value = IsNumericType(filter.Property.PropertyType) ? decimal.Parse((string)param, NumberStyles.Float, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) : string.Format("'{1}{0}{2}'", val, l, r);
                }
                else
                {
                    // A non-string numeric value is rendered through its own ToString. Other
                    // values are quoted with the wildcards.
                    _value = IsNumericType(filter.Property.PropertyType) ? string.Format("{0}", param) : string.Format("'{1}{0}{2}'", param, l, r);
                }
            }
            return _value;
        }

        private string _getQuerySelect;
        /// <summary>
        /// Insert prefix and column list cached across calls. RefreshTableName clears both when the
        /// dialect changes.
        /// </summary>
        private string _query_start;
        private string _query_columns;
        /// <summary>
        /// The select is built without LIMIT so key terms can follow. The initial " " is non-empty,
        /// so even the first key term is prefixed with AND and joins onto WHERE 1=1.
        /// </summary>
        private string GetQuerySelectForKey(T item, DataBaseTypes type)
        {
            string query_start = GetQuerySelect(type, false);

            string query_where = " ";

            foreach (var item_key in this.EntityKeyFields)
            {
                query_where = IsEmptyOrAnd(query_where) + ConvertToFieldAssignmentQuery(item_key, item, type, TableAsName);
            }

            var query_end = query_start + query_where + ";";

            return query_end;
        }
        /// <summary>
        /// Concatenates each key's alias-qualified assignment with no separator. A single key Id =
        /// 5 gives "[P0].[Id] = 5".
        /// </summary>
        public string GetKeyColumnsValueToString(T item, DataBaseTypes type)
        {
            string query_where = "";
            foreach (var item_key in this.EntityKeyFields)
            {
                query_where += ConvertToFieldAssignmentQuery(item_key, item, type, TableAsName);
            }
            return query_where;
        }
        /// <summary>
        /// Returns an empty string unless the item is existing (not new) and flagged for update.
        /// </summary>
        public string GetUpdateQuery(T item, DataBaseTypes type)
        {
            RefreshTableName(type);
            if (item.__IsNew || !item.__IsUpdate) return string.Empty;

            string query_start = string.Empty;
            string query_assignment = string.Empty;
            string query_end = string.Empty;
            string query_where = string.Empty;



            if (type == DataBaseTypes.MySql)
            {
                query_start = string.Format("UPDATE {0} as `{1}` SET ", DbTableName, TableAsName);
            }
            else
            {
                // SQL Server uses the UPDATE alias SET ... FROM table AS alias form so the P0
                // alias works. MySQL puts the alias directly after the table name.
                query_start = string.Format("UPDATE [{0}] SET ", TableAsName);
            }


            // A field is written if its ColumnName is in __UpdateFields, or if it has any update
            // DbValue, even when unchanged. With no such fields, no statement is produced.
            var _list = EntityUpdateFields.Where(x => item.__UpdateFields.Contains(x.ColumnName) || (x.DbValues.Count > 0 && x.DbValues.Any(z => z.IsUpdate.Equals(true)))).ToList();
            if (_list.Count == 0) return string.Empty;

            foreach (var f in _list)
            {
                var _query_value = GetEntityDbValue(item, f, "Update");
                // On MySQL, values rendered as the quoted text 'true' or 'false', in any case, are
                // replaced with 1 and 0.
                if (_query_value.ToLower() == "'true'" && type == DataBaseTypes.MySql)
                {
                    _query_value = "1";
                }
                if (_query_value.ToLower() == "'false'" && type == DataBaseTypes.MySql)
                {
                    _query_value = "0";
                }

                // The first assignment gets no prefix; later ones are joined with a padded comma.
                query_assignment = IsEmptyOrComma(query_assignment) + ConvertToFieldAssignmentQueryWithDbValue(f, _query_value, type, TableAsName);
            }

            // query_where starts empty, so the first key term gets no AND and later ones do.
            foreach (var f in this.EntityKeyFields)
            {
                query_where = IsEmptyOrAnd(query_where) + ConvertToFieldAssignmentQuery(f, item, type, TableAsName);
            }


            if (type == DataBaseTypes.MySql)
            {
                query_end = string.Format(" WHERE ", DbTableName, TableAsName);
            }
            else
            {
                query_end = string.Format(" FROM {0} as [{1}] WHERE ", DbTableName, TableAsName);
            }

            // For example, key Id 5 and a changed Name of "Bob" on SQL Server give UPDATE [P0] SET
            // [P0].[Name] = 'Bob' FROM [Orders] as [P0] WHERE [P0].[Id] = 5;
            var query = query_start + query_assignment + query_end + query_where + ";";
            return query;

        }

        /// <summary>
        /// The reselect is appended even when the update text is empty, so the result may be only
        /// the SELECT.
        /// </summary>
        public string GetUpdateQueryWithItemQuery(T item, DataBaseTypes type)
        {
            RefreshTableName(type);
            var query = GetUpdateQuery(item, type);
            var query_item = GetQuerySelectForKey(item, type);

            return query + query_item;
        }

        public string GetInsertQueryWithItemQuery(T item, DataBaseTypes type)
        {
            try
            {
                RefreshTableName(type);
                // Only new items not also flagged for update produce text; other items get an
                // empty string.
                if (!item.__IsNew || item.__IsUpdate) return string.Empty;

                string _query = string.Empty;
                string query_values = string.Empty;
                // The prefix and column list are built once and reused until RefreshTableName
                // clears them on a dialect change.
                if (_query_start.IsNullOrEmpty())
                {
                    _query_start = string.Format("INSERT INTO {0} ", DbTableName);
                }
                if (_query_columns.IsNullOrEmpty())
                {
                    var columnCount = 0;
                    var sbRes = new StringBuilder();
                    foreach (var f in EntityCreateFields.ToList())
                    {
                        string _val = type == DataBaseTypes.MsSql ? string.Format("[{0}]", f.ColumnName) : string.Format("`{0}`", f.ColumnName);

                        if (columnCount > 0)
                        {
                            sbRes.Append(", ");
                        }
                        sbRes.Append(_val);
                        columnCount++;
                    }
                    _query_columns = sbRes.ToString();
                }

                int valueCount = 0;
                System.Text.StringBuilder sbuilder = new System.Text.StringBuilder();
                // Values iterate EntityCreateFields in the same order as the cached column list,
                // which keeps columns and values aligned.
                foreach (var f in EntityCreateFields.ToList()) // Exclude identity fields
                {
                    var _query_value = GetEntityDbValue(item, f, "Create");
                    // getdate() is a SQL Server function; MySQL gets now() instead.
                    if (_query_value.ToLower() == "getdate()" && type == DataBaseTypes.MySql)
                    {
                        _query_value = "now()";
                    }
                    if (_query_value.ToLower() == "'true'" && type == DataBaseTypes.MySql)
                    {
                        _query_value = "1";
                    }
                    if (_query_value.ToLower() == "'false'" && type == DataBaseTypes.MySql)
                    {
                        _query_value = "0";
                    }
                    if (valueCount > 0)
                    {
                        sbuilder.Append(", ");
                    }
                    sbuilder.Append(_query_value);
                    valueCount++;
                }
                query_values = sbuilder.ToString();


                _query = string.Format("{0} ({1}) VALUES({2});", _query_start, _query_columns, query_values);


                // The reselect finds the new row by comparing identity keys with LAST_INSERT_ID()
                // or SCOPE_IDENTITY(). Both return the identity generated on the same connection
                // or scope, so the INSERT and this SELECT must run in one batch.
                var sq = GetQuerySelect(type, false);

                // The non-empty start makes the first key term begin with AND after WHERE 1=1.
                var sq_assignment = " ";
                foreach (var f in this.EntityKeyFields)
                {
                    if (f.IsDbIdendtityKey)
                    {
                        if (type == DataBaseTypes.MySql)
                        {
                            sq_assignment = IsEmptyOrAnd(sq_assignment) + ConvertToFieldAssignmentQueryWithDbValue(f, "LAST_INSERT_ID()", type, TableAsName);
                        }
                        else
                        {
                            sq_assignment = IsEmptyOrAnd(sq_assignment) + ConvertToFieldAssignmentQueryWithDbValue(f, "SCOPE_IDENTITY()", type, TableAsName);
                        }
                    }
                    else
                    {
                        // Non-identity keys are matched against the values just inserted.
                        sq_assignment = IsEmptyOrAnd(sq_assignment) + ConvertToFieldAssignmentQuery(f, item, type, TableAsName);
                    }
                }

                var query = sq + sq_assignment + ";";

                _query += query;

                return _query;
            }
            catch (Exception)
            {

                throw;
            }
        }


        /// <summary>
        /// Shares the cached prefix and columns with GetInsertQueryWithItemQuery. Unlike that
        /// method, it adds no reselect and on MySQL rewrites only getdate().
        /// </summary>
        public string GetInsertQuery(T item, DataBaseTypes type)
        {
            try
            {
                RefreshTableName(type);
                if (!item.__IsNew || item.__IsUpdate) return string.Empty;

                string _query = string.Empty;
                if (_query_start.IsNullOrEmpty())
                {
                    _query_start = string.Format("INSERT INTO {0} ", DbTableName);
                }
                if (_query_columns.IsNullOrEmpty())
                {
                    var columnCount = 0;
                    var sbRes = new StringBuilder();
                    foreach (var f in EntityCreateFields.ToList())
                    {
                        string _val = string.Empty;
                        if (type == DataBaseTypes.MySql)
                        {
                            _val = string.Format("`{0}`", f.ColumnName);
                        }
                        else
                        {
                            _val = string.Format("[{0}]", f.ColumnName);
                        }

                        if (columnCount > 0)
                        {
                            sbRes.Append(", ");
                        }
                        sbRes.Append(_val);
                        columnCount++;
                    }
                    _query_columns = sbRes.ToString();
                }
                string _query_values = string.Empty;
                int valueCount = 0;
                var sbuilder = new StringBuilder();
                foreach (var f in EntityCreateFields.ToList()) // Exclude identity fields
                {
                    string _val = GetEntityDbValue(item, f, "Create");
                    if (_val.ToLower() == "getdate()" && type == DataBaseTypes.MySql) _val = "now()";
                    if (valueCount > 0)
                    {
                        sbuilder.Append(", ");
                    }
                    sbuilder.Append(_val);
                    valueCount++;
                }
                _query_values = sbuilder.ToString();
                _query = string.Format("{0} ({1}) VALUES({2});", _query_start, _query_columns, _query_values);
                return _query;
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {

            }
        }
        /// <summary>
        /// Deletes by all key fields. The trailing SELECT 1 makes the batch return a single row
        /// whose value is 1.
        /// </summary>
        public string GetDeleteQuery(T item, DataBaseTypes type)
        {
            RefreshTableName(type);
            string query_start = string.Empty;
            string query_where = string.Empty;
            string query_end = string.Empty;

            foreach (var f in this.EntityKeyFields)
            {
                query_where = IsEmptyOrAnd(query_where) + ConvertToFieldAssignmentQuery(f, item, type, TableAsName);
            }

            if (type == DataBaseTypes.MySql)
            {
                // MySQL's DELETE alias FROM table AS alias form matches the SQL Server form, so
                // both target rows through the P0 alias.
                query_start = string.Format("DELETE `{1}` FROM {0} as `{1}` WHERE ", DbTableName, TableAsName, TableAsName);
            }
            else
            {
                query_start = string.Format("DELETE [{1}] FROM {0} as [{1}] WHERE ", DbTableName, TableAsName, TableAsName);
            }

            var query = query_start + query_where + ";SELECT 1;";
            return query;

        }

        /// <summary>
        /// Mode "Update" or "Create" selects the last DbValue attribute enabled for that mode. It
        /// applies only when the property read through GetPropValue by ColumnName is null.
        /// </summary>
        private string GetEntityDbValue(T item, EntityFieldnfo field, string mode)
        {

            if (field.Property == null) return "null";

            DbValueAttribute _match = null;

            if (mode.Equals("Update"))
            {
                _match = field.DbValues.Where(x => x.IsUpdate.Equals(true)).LastOrDefault();
            }
            else if (mode.Equals("Create"))
            {
                _match = field.DbValues.Where(x => x.IsNew.Equals(true)).LastOrDefault();

            }
            if (_match != null && item.GetPropValue(field.ColumnName) == null)
            {
                // Compulsion writes the attribute value's ToString as raw SQL text.
                if (_match.ApplyOption == DbValueAttribute.ApplyOptions.Compulsion)
                {
                    return _match.Value.ToString();
                }
                else if (_match.ApplyOption == DbValueAttribute.ApplyOptions.NullOrEmpty)
                {
                    // NullOrEmpty formats the default like a normal value, except that a "sql:"
                    // prefix passes the rest through as raw SQL.
                    var s = GetQueryValue(_match.Value, field.Property.PropertyType, true);

                    return s;
                }
            }

            // Without an applicable default, the current value is formatted according to
            // ColumnType.
            return GetQueryValue(field.Property.GetValue(item), field.ColumnType);
        }
        private bool IsNumericType(Type type)
        {
            // Nullable types are listed explicitly because Type.GetTypeCode returns Object for
            // Nullable<T>, so the switch below would not catch them.
            if (type == typeof(Int16?)
                || type == typeof(Int32?)
                || type == typeof(Int64?)
                || type == typeof(Decimal?)
                || type == typeof(Double?)
                || type == typeof(Single?)
                || type == typeof(UInt16?)
                || type == typeof(UInt32?)
                || type == typeof(UInt64?)
                || type == typeof(Byte?)
                || type == typeof(SByte?)) return true;


            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.Decimal:
                case TypeCode.Double:
                case TypeCode.Single:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                case TypeCode.Byte:
                case TypeCode.SByte:
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Each operator carries surrounding spaces so it can be concatenated directly. Every
        /// filter type not listed falls back to " = ".
        /// </summary>
        private string ConvertToOperator(FilterTypes type)
        {
            switch (type)
            {
                case FilterTypes.Like:
                case FilterTypes.bLike:
                case FilterTypes.aLike:
                    return " LIKE ";
                case FilterTypes.nLike:
                    return " NOT LIKE ";
                case FilterTypes.Between:
                    return " BETWEEN ";
                case FilterTypes.ndOver:
                    return " >= ";
                case FilterTypes.ndUnder:
                    return " <= ";
                case FilterTypes.nEqule:
                    return " != ";
                case FilterTypes.Over:
                    return " > ";
                case FilterTypes.Under:
                    return " < ";
                case FilterTypes.In:
                    return " IN ";
                case FilterTypes.nIn:
                    return " NOT IN ";
                default:
                    return " = ";
            }
        }
        private string GetQueryValue(object value, Type type, bool isDbValue = false)
        {
            // A null value renders as the SQL literal null.
            if (value == null) return "null";
            // "sql:" is honoured only for DbValue defaults, anywhere in the string, and everything
            // after it is returned. For example, "sql:now()" gives now().
            if (isDbValue && value is string s && s.IndexOf("sql:") > -1)
            {
                return s.Substring(s.IndexOf("sql:") + 4);
            }
            else if (Type.GetTypeCode(type) == TypeCode.DateTime || type == typeof(DateTime?))
            {
                // default(DateTime), whose Ticks is 0, is written as null rather than as a date.
                if (value == null || ((DateTime)value).Ticks == 0) return "null";

                return string.Format("'{0}'", ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff"));
            }
            else if (Type.GetTypeCode(type) == TypeCode.Boolean)
            {
                // The value is cast to bool, so a non-bool value with a Boolean column type throws
                // InvalidCastException.
                if ((bool)value) return "1"; else return "0";
            }
            else if (type.IsEnum)
            {
                // Enums are written as their integer value. Convert.ToInt32 throws
                // OverflowException for values outside the int range.
                return Convert.ToInt32(value).ToString();
            }
            else if (IsNumericType(type))
            {
                return string.Format("{0}", value.ToString());
            }
            else
            {
                // Everything else is escaped and single-quoted. For example, O'Brien becomes
                // 'O''Brien'.
                return string.Format("'{0}'", EscapeQueryText(value.ToString()));
            }
        }
        /// <summary>
        /// 문자열 값 이스케이프 (MySql 은 역슬래시도 이스케이프 문자)
        /// </summary>
        private string EscapeQueryText(string text)
        {
            // On MySQL, backslashes are doubled first, so "C:\x" becomes "C:\\x". Single quotes
            // are doubled in every dialect. The dialect comes from DbType, as set by the last
            // RefreshTableName call.
            if (this.DbType == DataBaseTypes.MySql) text = text.Replace("\\", "\\\\");
            return text.Replace("'", "''");
        }

        /// <summary>
        /// Renders column = formatted current value from the item. A non-null asTable qualifies the
        /// column with that alias; every caller here passes TableAsName.
        /// </summary>
        private string ConvertToFieldAssignmentQuery(EntityFieldnfo field, object item, DataBaseTypes type, string asTable = null)
        {
            if (asTable == null)
            {
                if (type == DataBaseTypes.MySql)
                {
                    return string.Format("`{0}` = {1}", field.ColumnName, GetQueryValue(field.Property.GetValue(item), field.ColumnType));
                }
                else
                {
                    return string.Format("[{0}] = {1}", field.ColumnName, GetQueryValue(field.Property.GetValue(item), field.ColumnType));
                }
            }
            else
            {
                if (type == DataBaseTypes.MySql)
                {
                    return string.Format("`{2}`.`{0}` = {1}", field.ColumnName, GetQueryValue(field.Property.GetValue(item), field.ColumnType), asTable);
                }
                else
                {
                    return string.Format("[{2}].[{0}] = {1}", field.ColumnName, GetQueryValue(field.Property.GetValue(item), field.ColumnType), asTable);
                }
            }
        }


        /// <summary>
        /// Like ConvertToFieldAssignmentQuery, but the value is SQL text already rendered by the
        /// caller, such as SCOPE_IDENTITY() or a formatted update value.
        /// </summary>
        private string ConvertToFieldAssignmentQueryWithDbValue(EntityFieldnfo field, string dbValue, DataBaseTypes type, string asTable = null)
        {
            if (asTable == null)
            {
                if (type == DataBaseTypes.MySql)
                {
                    return string.Format("`{0}` = {1}", field.ColumnName, dbValue, field.ColumnType);

                }
                else
                {
                    return string.Format("`{0}` = {1}", field.ColumnName, dbValue, field.ColumnType);
                }
            }
            else
            {
                if (type == DataBaseTypes.MySql)
                {
                    return string.Format("`{2}`.`{0}` = {1}", field.ColumnName, dbValue, asTable);
                }
                else
                {
                    return string.Format("[{2}].[{0}] = {1}", field.ColumnName, dbValue, asTable);
                }
            }
        }

        /// <summary>
        /// Returns empty for null or empty input, so the first element of a list gets no separator.
        /// Otherwise it appends the separator padded with spaces. For example, "[P0].[Id] = 5"
        /// becomes "[P0].[Id] = 5  AND  ".
        /// </summary>
        private string IsEmptyToAppend(string str, string append)
        {
            var sb = new StringBuilder(str);
            if (string.IsNullOrEmpty(str)) return string.Empty;

            sb.Append(string.Format(" {0} ", append));

            return sb.ToString();
        }

        /// <summary>
        /// The append text already carries spaces, so the AND separator ends up padded twice, which
        /// SQL ignores.
        /// </summary>
        private string IsEmptyOrAnd(string str)
        {
            return IsEmptyToAppend(str, " AND ");
        }

        private string IsEmptyOrComma(string str)
        {
            return IsEmptyToAppend(str, ", ");
        }
    }
}
