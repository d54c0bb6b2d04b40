using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Elvavo.RxControls.Data;
using Elvavo.RxControls.Data.Entity;

namespace Elvavo.RxEntityFramework.DbDac
{
    /// <summary>
    /// Base ADO DAC class used by SqlServer and MySql data access objects
    /// </summary>
    public abstract class BaseDac : IDbDac, IDisposable
    {
        protected IDbCommand _cmd;
        protected IDbConnection _connection;
        /// <summary>
        /// Initializes a new instance of the BaseDac class.
        /// </summary>
        protected BaseDac() { }
        /// <summary>
        /// 系统服务保护时间
        /// </summary>
        public static DateTime SF_LastTime = DateTime.Now;
        /// <summary>
        /// Clear all parameter data objects from the command
        /// </summary>
        public void ClearParameter()
        {
            try
            {
                this._cmd.Parameters.Clear();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        #region Data Access Command

        /// <summary>
        /// Database access command object (provider specific)
        /// </summary>
        public abstract DbCommand Command { get; set; }

        /// <summary>
        /// SQL text to execute against the database
        /// </summary>
        public abstract string CommandText { get; set; }
        /// <summary>
        /// Database connection string
        /// </summary>
        public abstract string ConnectionString { get; set; }

        /// <summary>
        /// Create the underlying database connection instance
        /// </summary>
        /// <returns>Database connection instance</returns>
        public abstract IDbConnection CreateConnection();

        /// <summary>
        /// Open the database connection
        /// </summary>
        public abstract void Open();

        /// <summary>
        /// Close the database connection
        /// </summary>
        public abstract void Close();
        /// <summary>
        /// 开启事务处理
        /// </summary>
        /// <returns>开启事务处理信息</returns>
        public abstract IDbTransaction BeginTran();

        /// <summary>
        /// 当前事务提交
        /// </summary>
        public abstract IDbTransaction Commit();
        /// <summary>
        /// 事务回滚
        /// </summary>
        /// <returns>事务回滚信息</returns>
        public abstract IDbTransaction RollBack();

        /// <summary>
        /// 事务状态判断
        /// </summary>
        /// <returns>开启事务状态</returns>
        public abstract bool IsBeginTran();

        /// <summary>
        /// 执行命令
        /// </summary>
        /// <returns>影响的结果</returns>
        public abstract int ExecuteNonQuery();

        /// <summary>
        /// 执行命令
        /// </summary>
        /// <returns>影响的结果</returns>
        public abstract Task<int> ExecuteNonQueryAsync();
        /// <summary>
        /// 执行单条语句
        /// </summary>
        /// <returns>影响的结果</returns>
        public abstract object ExecuteScalar();
        /// <summary>
        /// 执行单条语句
        /// </summary>
        /// <returns>影响的结果</returns>
        public abstract Task<object> ExecuteScalarAsync();
        /// <summary>
        /// 执行读取Dataset结果集
        /// </summary>
        /// <returns>Dataset集</returns>
        public abstract Task<DataSet> ExecuteDataset();
        /// <summary>
        /// 执行读取DataTable结果集
        /// </summary>
        public abstract Task<DataTable> ExecuteDataTable();
        #endregion

        #region 数据对象关系映射

        /// <summary>
        /// Loads the whole result into a DataTable first, then maps each row to T.
        /// </summary>
        public async Task<List<T>> ExecuteModels<T>()
        {
            DataTable dt = await this.ExecuteDataTable();
            return DataModelConverter.ToModels<T>(dt);
        }
        public abstract Task<List<T>> ExecuteEntityModels<T>(IEntityDataService<T> eds, EntityDbService<T> dbs = null) where T : BaseEntity;
        public abstract Task<List<T>> ExecuteReaderEntityModels<T>(IEntityDataService<T> eds, EntityDbService<T> dbs = null) where T : BaseEntity;
        protected async Task<List<T>> _ExecuteEntityModels<T>(IEntityDataService<T> eds, EntityDbService<T> dbs = null) where T : BaseEntity
        {

            // With manual joins, each row becomes its own item and its joined objects are filled
            // from that same row. Rows are not merged by key.
            if (dbs != null && dbs.ModelContainList.Count > 0)
            {

                var dt = await ExecuteDataTable();
                var result = new List<T>();
                foreach (DataRow row in dt.Rows)
                {
                    T item = DataModelConverter.ToModel<T>(row);

                    foreach (EntityJoinInfo join in dbs.ModelContainList)
                    {
                        _EntityPropDataBinder(join, item, row);
                    }
                    // Rows with joins use the entity's own ModelRaiseEvent. Rows without joins go
                    // through eds, so eds must be given in that case.
                    item.ModelRaiseEvent();
                    result.Add(item);
                }
                return result;
            }
            else
            {
                var items = await ExecuteModels<T>();
                foreach (var item in items)
                {
                    eds.ModelRaiseEvent(item);
                }


                return items;
            }
        }
        protected async Task<List<T>> _ExecuteReaderEntityModels<T>(IEntityDataService<T> eds, EntityDbService<T> dbs = null) where T : BaseEntity
        {
            DbDataReader reader = null;
            bool autoConnection = false;
            List<T> result = new List<T>();
            Dictionary<string, T> dict = new Dictionary<string, T>();
            List<string> columns = new List<string>();
            int count = 0;
            var command = Command;
            try
            {
                // The connection is opened here only if it was closed. The finally block closes
                // only a connection opened here.
                if (command.Connection.State == ConnectionState.Closed)
                {
                    Open();
                    autoConnection = true;
                }

                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    // Column names are read once, on the first row, and reused for every later
                    // row.
                    if (count++ == 0)
                    {
                        for (int cnt = 0; cnt < reader.FieldCount; cnt++)
                        {
                            columns.Add(reader.GetName(cnt));
                        }
                    }

                    T item = DataModelConverter.ToModel<T>(reader, columns, EntityHelper._GetTargetField(typeof(T)));
                    // Without dbs, the key is the running row count (1 for the first row), so no
                    // two rows merge.
                    var keyString = dbs != null ? dbs.GetKeyColumnsValueToString(item, DataBaseTypes.MySql) : count.ToString();

                    var isAdd = true;
                    // A row whose key was already seen binds its joins onto the first item with
                    // that key and is not added again. One parent with three child rows gives one
                    // item holding three list entries.
                    if (dict.Any(x => x.Key == keyString))
                    {
                        item = dict.Where(x => x.Key == keyString).First().Value;
                        isAdd = false;
                    }
                    else
                    {
                        dict.Add(keyString, item);
                    }

                    if (dbs != null && dbs.ModelContainList.Count > 0)
                    {
                        foreach (EntityJoinInfo join in dbs.ModelContainList)
                        {
                            _EntityPropDataBinder(join, item, reader, columns);
                        }
                    }

                    // Events are hooked only on the first occurrence of a key.
                    if (isAdd)
                    {
                        item.ModelRaiseEvent();
                        result.Add(item);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message ?? "");
                throw ex;
            }
            finally
            {
                // Parameters are cleared even on failure, so the next command on this DAC starts
                // with none. The reader is closed before the connection.
                command.Parameters.Clear();
                if (reader != null && !reader.IsClosed) reader.Close();
                if (autoConnection) Close();
            }
        }

        /// <summary>
        /// Walks join.MemberPath from item_value: returns the joined property, item_value becomes its owner
        /// </summary>
        private static PropertyInfo _JoinTargetProperty(EntityJoinInfo join, ref object item_value)
        {
            PropertyInfo pi = null;
            // For MemberPath ["Order", "Customer"], pi first resolves Order on item. Then
            // item_value becomes item.Order and pi resolves Customer on it. Every intermediate
            // value must be non-null, and an empty path returns null.
            foreach (string mem in join.MemberPath)
            {
                if (pi == null)
                {
                    pi = item_value.GetType().GetProperty(mem);
                }
                else
                {
                    item_value = pi.GetValue(item_value);
                    pi = item_value.GetType().GetProperty(mem);
                }
            }
            return pi;
        }

        protected void _EntityPropDataBinder(EntityJoinInfo join, object item, DataRow row)
        {
            object item_value = item;
            PropertyInfo pi = _JoinTargetProperty(join, ref item_value);

            // Columns are read under join.AsName, so joined columns in the query must use that
            // alias.
            var obj = DataModelConverter.ToModel(pi.PropertyType, row, join.AsName);
            pi.SetValue(item_value, obj);
        }

        protected void _EntityPropDataBinder(EntityJoinInfo join, object item, DbDataReader rdr, List<string> rdr_columns)
        {
            object item_value = item;
            PropertyInfo pi = _JoinTargetProperty(join, ref item_value);

            // 檢查屬性是否為 List<> 類型
            if (pi.PropertyType.IsGenericType && pi.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type listT = pi.PropertyType.GetGenericArguments()[0];
                var list = (System.Collections.IList)pi.GetValue(item_value);
                // A missing list is created and stored on the owner, so later rows append to the
                // same list.
                if (list == null)
                {
                    list = (System.Collections.IList)Activator.CreateInstance(pi.PropertyType);
                    pi.SetValue(item_value, list);
                }

                var value = DataModelConverter.ToModel(listT, rdr, join.AsName, rdr_columns, EntityHelper._GetTargetField(listT));
                // One element is appended per row. A non-list join below is overwritten instead,
                // so its last row wins.
                list.Add(value);
            }
            else
            {
                var obj = DataModelConverter.ToModel(pi.PropertyType, rdr, join.AsName, rdr_columns, EntityHelper._GetTargetField(pi.PropertyType));
                pi.SetValue(item_value, obj);
            }
        }
        #endregion
        #region 数据对象条件

        /// <summary>
        /// SqlServer parameter index (e.g. @P0)
        /// </summary>
        public int ExprIndex { get; set; }
        /// <summary>
        /// Entity SQL where condition list
        /// </summary>
        public List<EntityFilterInfo> Filters { get; set; } = new List<EntityFilterInfo>();
        /// <summary>
        /// Get whether the entity has WHERE conditions
        /// </summary>
        /// <returns>True when conditions exist; otherwise false</returns>
        public bool UseFilter
        {
            get { return this.Filters.Count > 0; }
        }

        /// <summary>
        /// Entity SQL order-by condition list
        /// </summary>
        public List<EntityFilterInfo> DbOrderBy { get; set; } = new List<EntityFilterInfo>();
        /// <summary>
        /// Get whether the entity has ORDER BY conditions
        /// </summary>
        /// <returns>True when ordering exists; otherwise false</returns>
        public bool UseOrderBy
        {
            get { return this.DbOrderBy.Count > 0; }
        }

        /// <summary>
        /// Clear entity WHERE conditions and indexes
        /// </summary>
        public void ClearFilters()
        {
            this.Filters.Clear();
            // This also drops manual joins, so joins must be set again after the filters are
            // cleared.
            this.ModelContainList.Clear();
            this.ExprIndex = 0;
        }

        /// <summary>
        /// Clear entity ORDER BY conditions
        /// </summary>
        public void ClearDbOrderBy()
        {
            this.DbOrderBy.Clear();
        }

        /// <summary>
        /// Model automatic full join entity
        /// </summary>
        public List<EntityJoinInfo> ModelIncludeJoinList { get; set; } = new List<EntityJoinInfo>();

        /// <summary>
        /// Model manual join condition entity
        /// </summary>
        public List<EntityJoinInfo> ModelContainList { get; set; } = new List<EntityJoinInfo>();

        /// <summary>
        /// Get whether join operations are included
        /// </summary>
        public bool UseModelContainList
        {
            get { return this.ModelContainList.Count > 0; }
        }

        /// <summary>
        /// Get whether DacEntity mode is used by WHERE, ORDER BY or manual joins
        /// </summary>
        public bool UseDacEntity
        {
            get
            {
                // True when any WHERE, ORDER BY or manual join is present. An empty instance
                // reports false.
                return UseFilter || UseOrderBy || this.UseModelContainList;
            }
        }

        /// <summary>
        /// Clear manual join operations
        /// </summary>
        public void ClearDbLeftInnerJoin()
        {
            this.ModelContainList.Clear();
        }
        /// <summary>
        /// V2 manual SQL split mode 
        /// </summary>
        public bool ManaulJoin { get; set; }
        /// <summary>
        /// V2 entity service object
        /// </summary>
        public object EntityServiceObject { get; set; }
        #endregion

        #region Parameters
        /// <summary>
        /// Add an object parameter by parameter name
        /// </summary>
        /// <param name="parameterName">ParameterName</param>
        /// <param name="obj">Parameter object</param>
        public abstract void AddParameter(string parameterName, object obj);

        /// <summary>
        /// Add a DbParameter object
        /// </summary>
        /// <param name="param">DbParameter</param>
        public abstract void AddParameter(IDbDataParameter param);

        /// <summary>
        /// Add multiple DbParameter objects (array)
        /// </summary>
        /// <param name="parameters">DbParameter Array</param>
        public abstract void AttachParameters(IDbDataParameter[] parameters);
        #endregion

        #region Dispose variable Destoried variable

        /// <summary>
        /// Release database resources
        /// </summary>
        public virtual void Dispose() { }
        /// <summary>
        /// 基本的最快方式测试数据库链接
        /// </summary>
        /// <returns>是否成功</returns>
        public abstract bool ConnectionTest();
        #endregion
    }
}
