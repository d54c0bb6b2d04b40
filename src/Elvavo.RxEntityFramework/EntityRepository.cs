/*
 * Keeps an observable, in-memory set of entities of one type and moves them to and from a
 * relational database through a data-access object. Reads build a fresh query service for each
 * call from the filters, ordering and join list of either the repository or a supplied data-access
 * object. They add LEFT OUTER JOIN entries for automatic and always-joined relations, generate
 * SELECT text and materialise the rows. Afterwards the filter state on both sides is cleared, so
 * each filter set serves exactly one query. Writes walk the items' new, updated and removed flags
 * and issue INSERT, UPDATE or DELETE text per item, replacing or dropping items according to the
 * results; an optional state manager keeps snapshots so RevertItemStateManager can restore them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Microsoft.Data.SqlClient;
using Elvavo.RxControls.Data;
using Elvavo.RxControls.Data.Entity;
using Elvavo.RxEntityFramework.DbDac;
using Elvavo.RxEntityFramework.Data;
namespace Elvavo.RxEntityFramework
{
    /// <summary>
    /// EntityRepository
    /// </summary>
    public class EntityRepository<T> : ObservableCollection<T>, IDisposable, System.ICloneable where T : BaseEntity, new()
    {
        /// <summary>
        /// Signature shared by the repository's events; the query-executing event is raised with
        /// null event arguments, while the executed event carries the fetched items.
        /// </summary>
        public delegate void DBEntityChangedEventHandler(object sender, EntityChangedEventArgs<T> e);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        DataBaseTypes _DbType = DataBaseTypes.MsSql;
        public DataBaseTypes DbType
        {
            get
            {
                return _DbType;
            }
            set
            {
                if (_DbType == value) return;

                _DbType = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(DbType)));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        BaseDac _Dac;
        public BaseDac Dac
        {
            get
            {
                return _Dac;
            }
            set
            {
                if (object.Equals(_Dac, value)) return;

                _Dac = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Dac)));
            }
        }

        /// <summary>
        /// Entity Db Information
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        EntityDbService<T> _EntityDbService = new EntityDbService<T>();
        /// <summary>
        /// Long-lived query service used by writes and field lookups; reads build a separate
        /// instance through CreateDbService instead. The private setter also announces TopCount
        /// because TopCount reads straight through this object.
        /// </summary>
        public EntityDbService<T> EntityDbService
        {
            get
            {
                return _EntityDbService;
            }
            private set
            {
                if (object.Equals(_EntityDbService, value)) return;

                _EntityDbService = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(TopCount)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(EntityDbService)));
            }
        }

        /// <summary>
        /// Entity Service
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        EntityService<T> _EntityService = new EntityService<T>();
        /// <summary>
        /// Supplies ModelRaiseEvent, which is run for added and newly created items and is handed
        /// to the data-access object when rows are materialised.
        /// </summary>
        public EntityService<T> EntityService
        {
            get
            {
                return _EntityService;
            }
            private set
            {
                if (object.Equals(_EntityService, value)) return;

                _EntityService = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(EntityService)));
            }
        }


        /// <summary>
        /// Public instance properties of T, minus names listed in DataModelConverter.IgnoreList,
        /// captured once per repository with ToList so the reflection runs only at construction.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        IEnumerable<PropertyInfo> _Fields = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(x => !DataModelConverter.IgnoreList.Contains(x.Name)).ToList();
        public IEnumerable<PropertyInfo> Fields
        {
            get
            {
                return _Fields;
            }
            set
            {
                if (object.Equals(_Fields, value)) return;

                _Fields = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Fields)));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string __Filter;
        string _Filter
        {
            get
            {
                return __Filter;
            }
            set
            {
                if (__Filter == value) return;

                __Filter = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(_Filter)));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string __BrokerName;
        public string BrokerName
        {
            get
            {
                return __BrokerName;
            }
            set
            {
                if (__BrokerName == value) return;

                __BrokerName = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(BrokerName)));
            }
        }


        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        int __BrokerID = 0;
        public int BrokerID
        {
            get
            {
                return __BrokerID;
            }
            set
            {
                if (__BrokerID == value) return;

                __BrokerID = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(BrokerID)));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        int __ExprIndex = 0;
        public int ExprIndex
        {
            get
            {
                return __ExprIndex;
            }
            set
            {
                if (__ExprIndex == value) return;

                __ExprIndex = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(ExprIndex)));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        DataReadTypes __DefaultDataReadType = DataReadTypes.DataCommand;
        public DataReadTypes DefaultDataReadType
        {
            get
            {
                return __DefaultDataReadType;
            }
            set
            {
                if (__DefaultDataReadType == value) return;

                __DefaultDataReadType = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(DefaultDataReadType)));
            }
        }

        /// <summary>
        /// TopCount of Result Set
        /// </summary>
        public int TopCount
        {
            // No backing field: the value lives in EntityDbService, and CreateDbService copies it
            // into each per-query service, where _GetOnlyItemsAsync may overwrite it from the
            // option's Top.
            get
            {
                return EntityDbService.TopCount;
            }
            set
            {
                if (TopCount == value) return;

                EntityDbService.TopCount = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(TopCount)));
            }
        }

        public event DBEntityChangedEventHandler OnDBEntityChanged = null;
        /// <summary>
        /// Raised before every generated read, before SetFromProcedure, and before each INSERT or
        /// UPDATE in Save; it is not raised for deletes or for the OnlyEntity methods.
        /// </summary>
        public event DBEntityChangedEventHandler OnDBQueryExecuting = null;
        /// <summary>
        /// Raised only by _GetOnlyItemsAsync, after a read has produced its results.
        /// </summary>
        public event DBEntityChangedEventHandler OnDBQueryExceuted = null;
        public Type EntityType => typeof(T);
        /// <summary>
        /// EditedItems and NewItems are live filters evaluated on each enumeration, not snapshots.
        /// </summary>
        public IEnumerable<T> EditedItems => this.Where(x => x.__IsUpdate.Equals(true));
        public IEnumerable<T> NewItems => this.Where(x => x.__IsNew.Equals(true));
        /// <summary>
        /// Holds an item only briefly during Save: it is added after a successful DELETE so that
        /// RemoveItem treats the next Remove as a real removal, and RemoveItem takes it out again.
        /// </summary>
        public List<T> RemovedItems = new List<T>();
        /// <summary>
        /// Snapshots taken by Save while the state manager is on; RevertItemStateManager replays
        /// them and empties the collection.
        /// </summary>
        ObservableCollection<EntityStateManagerItem<T>> StateManagersItems = new ObservableCollection<EntityStateManagerItem<T>>();

        /// <summary>
        /// Entity Filter
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        List<EntityFilterInfo> _Filters = new List<EntityFilterInfo>();
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        List<EntityFilterInfo> _DbOrderBy = new List<EntityFilterInfo>();
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        List<EntityJoinInfo> _ModelIncludeJoinList = new List<EntityJoinInfo>();
        /// <summary>
        /// Join list filled by LeftJoin when no dac is given; the same instance is held by
        /// EntityDbService and by every per-query service, so additions show up in all of them.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        List<EntityJoinInfo> _ModelContainList = new List<EntityJoinInfo>();

        public EntityRepository()
        {
            this.CollectionChanged += (s, e) =>
            {
                // Runs EntityService.ModelRaiseEvent on each added model unless the registration
                // check reports it is already hooked, so the call is not repeated for items that
                // already have it.
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    foreach (object item in e.NewItems)
                    {
                        T model = (T)item;
                        if (!model.IsEventHandlerRegistered2<T>(new Action<T>(EntityService.ModelRaiseEvent)))
                        {
                            EntityService.ModelRaiseEvent(model);
                        }
                    }
                }
                else if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    // Items that really leave the list are flagged __IsRemove as well; whether an
                    // item leaves at all is decided by the RemoveItem override below.
                    foreach (object item in e.OldItems)
                    {
                        T model = (T)item;
                        model.__IsRemove = true;
                    }
                }
            };

            // Hands the repository's own list instances to the long-lived service, so filters,
            // ordering and joins added here are seen there without copying; a later setter call
            // that assigns a new list leaves the service holding the old instance.
            EntityDbService.Filters = Filters;
            EntityDbService.DbOrderBy = DbOrderBy;
            EntityDbService.ModelContainList = ModelContainList;
        }

        /// <summary>
        /// Creates an item flagged new and runs ModelRaiseEvent on it, but does not add it to the
        /// collection; adding it later goes through the Add handler, which checks registration
        /// first.
        /// </summary>
        public T NewItem()
        {
            var item = new T() { __IsNew = true };

            EntityService.ModelRaiseEvent(item);

            return item;
        }

        /// <summary>
        /// Governs every Remove call. A new item has no row and is dropped at once. A stored item
        /// stays in the list and is only flagged __IsRemove, so Save can issue its DELETE; Save
        /// then puts it in RemovedItems and calls Remove again, and this second call finds it
        /// there, removes it from the list and from RemovedItems.
        /// </summary>
        protected override void RemoveItem(int index)
        {
            var item = this.ElementAt(index);
            if (!item.__IsNew)
            {
                if (RemovedItems.Contains(item))
                {
                    base.RemoveItem(index);

                    RemovedItems.Remove(item);
                }
                else
                {
                    item.__IsRemove = true;
                }
            }
            else
            {
                base.RemoveItem(index);
            }
        }

        /// <summary>
        /// Skips the mark-for-delete rule: takes the item out whatever its flags, and does nothing
        /// when the item is not present.
        /// </summary>
        public void Remove2(T item)
        {
            var idx = this.IndexOf(item);
            if (idx > -1)
                base.RemoveItem(idx);
        }

        void ItemReset()
        {
            // Clear raises a Reset notification, which neither branch of the constructor's handler
            // handles, so cleared items are not flagged for deletion.
            Clear(); Items.Clear();
        }

        #region "Entity - DB Receive"
        /// <summary>
        /// SQLDependency를 사용하고 있는지 설정
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool _IsUseSQLDependcy = false;
        public bool IsUseSQLDependcy
        {
            get
            {
                return _IsUseSQLDependcy;
            }
            private set
            {
                if (_IsUseSQLDependcy == value) return;

                _IsUseSQLDependcy = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsUseSQLDependcy)));
            }
        }

        /// <summary>
        /// Db에 변경이 감지되면 자체적으로 업데이트 를 할지 설정
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool _IsDbChangeToSelfUpdate = false;
        public bool IsDbChangeToSelfUpdate
        {
            get
            {
                return _IsDbChangeToSelfUpdate;
            }
            set
            {
                if (_IsDbChangeToSelfUpdate == value) return;

                _IsDbChangeToSelfUpdate = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsDbChangeToSelfUpdate)));
            }
        }
        #endregion
        public virtual string CreateUniqueString()
        {
            // A GUID's 16 bytes encode to 24 Base64 characters ending in "=="; removing the
            // padding leaves 22, and removing '+' and '/' can shorten it further, so the length
            // varies from call to call.
            string result = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace("=", "").Replace("+", "").Replace("/", "");
            return result;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string __LastedCommand;
        /// <summary>
        /// Holds the SELECT text last generated by _GetOnlyItemsAsync; the write paths do not
        /// update it.
        /// </summary>
        public string LastedCommand
        {
            get { return __LastedCommand; }
            set
            {
                if (string.Equals(__LastedCommand, value))
                    return;

                __LastedCommand = value;

                OnPropertyChanged(new PropertyChangedEventArgs(nameof(LastedCommand)));
            }
        }

        /// <summary>
        /// 초기화 함수
        /// </summary>
        public virtual async Task<EntityRepository<T>> SetDbSource()
        {
            // Fills through the protected Items list, which raises no collection notifications, so
            // loaded items do not pass through the Add handler and existing ones are not flagged
            // for deletion.
            var items = await _GetOnlyItemsAsync();
            Items.Clear();
            foreach (var item in items)
            {
                Items.Add(item);
            }
            return this;
        }

        public virtual async Task<EntityRepository<T>> GetDbSource()
        {
            // Leaves this repository's items untouched and returns a new repository sharing the
            // same Dac; the query still consumes this repository's filters, which are cleared
            // afterwards.
            EntityRepository<T> rep = new EntityRepository<T>() { Dac = this.Dac };
            var items = await _GetOnlyItemsAsync();
            foreach (var item in items)
            {
                rep.Items.Add(item);
            }
            return rep;
        }

        /// <summary>
        /// Builds a fresh data-access object for the current dialect, reusing the existing Dac's
        /// connection string (null when there is no Dac); any DbType other than MsSql yields a
        /// MySqlDac.
        /// </summary>
        private DbDac.BaseDac CreateDac()
        {
            if (DbType == DataBaseTypes.MsSql)
            {
                return new DbDac.SqlDac
                {
                    ConnectionString = Dac?.ConnectionString
                };
            }
            else
            {
                return new DbDac.MySqlDac
                {
                    ConnectionString = Dac?.ConnectionString
                };
            }
        }
        /// <summary>
        /// Runs a caller-built command instead of generated SQL. Existing items are cleared first
        /// and results are added through base.Add, so each goes through the Add handler; the
        /// executed event is not raised and filters are not cleared on this path.
        /// </summary>
        public async Task<EntityRepository<T>> SetFromProcedure(SqlCommand cmd)
        {
            if (OnDBQueryExecuting != null)
                OnDBQueryExecuting(this, null);

            ItemReset();
            var dac = this.CreateDac();
            dac.Command = cmd;
            var res = await dac.ExecuteModels<T>();
            foreach (var item in res)
            {
                base.Add(item);
            }
            return this;
        }
        #region "[Entity - GetOnlyItems Function]"
        /// <summary>
        /// GetOnlyItems
        /// </summary>
        public IEnumerable<T> GetOnlyItems(GetOnlyItemsOption opt = null)
        {           
            // Blocks the calling thread until the async read finishes; GetResult rethrows the
            // original exception rather than an AggregateException.
            return _GetOnlyItemsAsync(opt).GetAwaiter().GetResult();
        }

        public async Task<IEnumerable<T>> GetOnlyItemsAsync(GetOnlyItemsOption opt = null,BaseDac dac = null)
        {
            return await _GetOnlyItemsAsync(opt,dac);
        }

        private async Task<IEnumerable<T>> _GetOnlyItemsAsync(GetOnlyItemsOption opt = null, BaseDac dac = null)
        {
            // Central read path with two modes: with an explicit dac, filters, joins and ordering
            // come from that dac and the repository's own lists must be empty; without one, the
            // repository's lists and Dac are used. The finally block empties filters, ordering,
            // joins and alias counters on both the repository and the dac, even when the query
            // fails, so every filter set applies to one query only.
            try
            {
                if (opt == null)
                {
                    opt = new GetOnlyItemsOption();               
                }

                bool is_dac = true;
                if (dac == null)
                {
                    is_dac = false;
                    dac = this.Dac;
                }

                if (OnDBQueryExecuting != null)
                    OnDBQueryExecuting(this, null);

                var dbService = CreateDbService();

                dbService.DbType = DbType;

                if (is_dac)
                {
                    // Throws before any SQL runs if the repository has any filter, ordering or
                    // join entry while a dac was passed; the finally block still clears both
                    // sides.
                    if (!(Filters.Count <= 0 && DbOrderBy.Count <= 0) || ModelContainList.Count > 0) throw new Exception("UseDacEntity Mode에서는 혼합조건이 발견 되었습니다.");
                    // In dac mode Top is copied even when zero, while the repository branch keeps
                    // TopCount unless Top is positive: with Top 0 and TopCount 50, dac mode
                    // queries with 0 and repository mode with 50.
                    dbService.TopCount = opt.Top;
                    dbService.Filters = dac.Filters;
                    dbService.ModelContainList = dac.ModelContainList;
                    dbService.DbOrderBy = dac.DbOrderBy;
                    // OnlyInclude skips the auto joins, leaving only the entries already collected
                    // on the dac; _EntityMapping adds to the dac's list, which is the list the
                    // per-query service holds.
                    if (opt.IsMappingInCluded != EntityMappingInCludedTypes.OnlyInclude)
                    {
                        _EntityMapping(dbService,dac);
                    }
                }
                else
                {
                    if (opt.Top > 0) dbService.TopCount = opt.Top;
                    // Without a dac, auto joins are added whatever IsMappingInCluded says; they go
                    // into the repository's ModelContainList, the same instance the per-query
                    // service holds.
                    _EntityMapping(dbService);
                }

                if (opt.IsMappingInCluded == EntityMappingInCludedTypes.None)
                {
                    // None empties the shared join list, including the auto entries just added, so
                    // the generated SELECT gets no joins.
                    dbService.ModelContainList.Clear();
                }

                dac.Command.CommandType = CommandType.Text;
                dac.CommandText = dbService.GetQuerySelect(DbType, true);
                LastedCommand = dac.CommandText;
                List<T> res = null;
                if (DefaultDataReadType == DataReadTypes.DataCommand)
                {
                    res = await dac.ExecuteEntityModels<T>(EntityService,dbService);
                }
                else if (DefaultDataReadType == DataReadTypes.DataReader)
                {                    
                    res = await dac.ExecuteReaderEntityModels<T>(EntityService, dbService);
                }

                // Handlers receive a new list built by ToList, so adding or removing entries there
                // does not change the list returned to the caller.
                if (OnDBQueryExceuted != null)                
                    OnDBQueryExceuted(this, new EntityChangedEventArgs<T>() { Items = res.ToList() });


                return res;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                dac.ClearParameter();
                ClearFilters();
                ClearDbOrderBy();

                // The dac's lists and alias counter are reset here too, so a dac reused for the
                // next query starts empty.
                dac.Filters.Clear();
                dac.ModelContainList.Clear();
                dac.DbOrderBy.Clear();
                dac.ExprIndex = 0;
            }
        }

        /// <summary>
        /// The per-query service shares the repository's list instances rather than copies, so
        /// joins added through it in repository mode also appear in ModelContainList and are wiped
        /// by ClearFilters in the finally block.
        /// </summary>
        EntityDbService<T> CreateDbService()
        {
            var dbService = new EntityDbService<T>();

            dbService.TopCount = TopCount;
            dbService.Filters = Filters;
            dbService.DbOrderBy = DbOrderBy;
            dbService.ModelContainList = ModelContainList;
            return dbService;
        }
        
        private void _EntityMapping(EntityDbService<T> eds,BaseDac dac = null)
        {
            // Adds a LEFT JOIN for each field of T whose first join entry is in Auto mode, with
            // the fixed source alias P0 and the column name as member path; a field whose first
            // entry has another mode is skipped even if later entries are Auto.
            foreach (EntityFieldnfo field in eds.EntityAllFields.Where(x => x.EntityJoinItems.Count > 0))
            {
                if (field.EntityJoinItems.First().Mode != EntityMappingModes.Auto) // Table Join 
                    continue;

                LeftJoin(field, "P0", field.ColumnName, dac: dac);
            }
        }

        #endregion

        /// <summary>
        /// Entity Left Join
        /// </summary>
        public void LeftJoin(EntityFieldnfo entityProp, string as_name, string member_full_path, string[] join_columns = null,BaseDac dac = null,bool use_mapping=true, int lvl = 1)
        {
            // Mapping, alias and filter come only from the field's first join entry; join_columns,
            // when given, replaces that entry's column list.
            var joinItem = entityProp.EntityJoinItems.First();

            List<EntityMap> entityMapItems = new List<EntityMap>();

            foreach (var item in joinItem.Mapping)
            {
                // Each mapping string is split at '=' into source and target column: "Id =
                // OrderId" gives SourceColumn Id and TargetColumn OrderId, compared by equality;
                // text without '=' puts the same name on both sides.
                string sourceColumn = item.Split('=').First().Trim();
                string targetColumn = item.Split('=').Last().Trim();

                entityMapItems.Add(new EntityMap { SourceColumn = sourceColumn, TargetColumn = targetColumn, FilterType= FilterTypes.Equle });
            }

            // NameSpace is set only for dotted paths: "Customer" gives an empty NameSpace, while
            // "Order.Customer" keeps the full path.
            var info = new EntityJoinInfo
            {
                MemberExp = null,
                Property = entityProp.Property,
                TableJoin = "LEFT OUTER JOIN",
                MemberPath = member_full_path.Split('.').ToList(),
                EntityMapItems = entityMapItems.ToArray(),
                AsName = joinItem.AsName,
                TargetFilter = joinItem.TargetFilter,
                MemberFullPath = member_full_path,
                SourceTableAsName = as_name,
                NameSpace = member_full_path.Split('.').ToList().Count >1 ?  member_full_path : "",
                JoinColumns = join_columns == null ? joinItem.Columns : join_columns
            };

            // An [AUTO] alias becomes E<n>, numbered from the dac's counter when a dac is given
            // and from ExprIndex otherwise, so two joins in one query become E0 and E1; the same
            // name replaces [AUTO] in TargetFilter, quoted with backticks for MySql and brackets
            // otherwise.
            if (info.AsName == "[AUTO]")
            {
                if (dac != null)
                {
                    var as_name_rep = string.Format("E{0}", dac.ExprIndex++);
                    info.AsName = as_name_rep;
                    if (DbType == DataBaseTypes.MySql)
                    {
                        info.TargetFilter = info.TargetFilter.Replace("[AUTO]", "`" + as_name_rep + "`");
                    }
                    else
                    {
                        info.TargetFilter = info.TargetFilter.Replace("[AUTO]", "[" + as_name_rep + "]");
                    }
                }
                else
                {
                    var as_name_rep = string.Format("E{0}", ExprIndex++);
                    info.AsName = as_name_rep;
                    if (DbType == DataBaseTypes.MySql)
                    {
                        info.TargetFilter = info.TargetFilter.Replace("[AUTO]", "`" + as_name_rep + "`");
                    }
                    else
                    {
                        info.TargetFilter = info.TargetFilter.Replace("[AUTO]", "[" + as_name_rep + "]");
                    }
                }
            }

            // [PARENT] always becomes P0, not the as_name passed in, with the same dialect quoting
            // as above.
            if (info.TargetFilter.Contains("[PARENT]"))
            {
                if (DbType == DataBaseTypes.MySql)
                {
                    info.TargetFilter = info.TargetFilter.Replace("[PARENT]", "`" + "P0" + "`");
                }
                else
                {
                    info.TargetFilter = info.TargetFilter.Replace("[PARENT]", "[" + "P0" + "]");
                }
            }


            // Where the entry goes decides which query sees it: the dac's list for dac-mode reads,
            // the repository's list otherwise.
            if(dac != null)
            {
                dac.ModelContainList.Add(info);
            }
            else
            {
                ModelContainList.Add(info);
            }

            // With use_mapping, the always-join relations of the joined type are added too, with
            // this join's alias as their source table.
            if(use_mapping)
            {
                CreateEntityMapping(entityProp.Property, entityProp.Property.Name, info.AsName, member_full_path, lvl, dac: dac);
            }
        }

        /// <summary>
        /// Walks the always-join relations of the property's type, or of its element type when the
        /// property is a generic list, and adds a LEFT JOIN for each through LeftJoin, which calls
        /// back here. Each nesting step raises lvl by one, and a call reaching 17 throws, which
        /// also stops endless recursion between types that always join each other.
        /// </summary>
        public void CreateEntityMapping(PropertyInfo prop, string ns, string sourceAsTable, string member_full_path = "", int lvl = 1, bool isRoot = false, BaseDac dac = null)
        {
            if (lvl > 16)
                throw new Exception("엔티티멥핑 연결 설정이 과도하게 많습니다. " + lvl.ToString() + "단계를 넘을 수 없습니다");

            List<EntityFieldnfo> eps = null;

            if (prop.PropertyType.IsGenericList())
            {
                // The type is known only at run time, so an EntityDbService over it is created by
                // reflection and the first public method whose name contains EntityAllFields is
                // invoked without arguments.
                var dbService = DataModelConverter.CreateGeneric(typeof(EntityDbService<>), prop.PropertyType.GetTypeInfo().GenericTypeArguments[0]);

                var method = dbService.GetType().GetMethods().Where(x => x.Name.Contains("EntityAllFields")).FirstOrDefault();

                eps = (List<EntityFieldnfo>)method?.Invoke(dbService, null);
            }
            else
            {
                var dbService = DataModelConverter.CreateGeneric(typeof(EntityDbService<>), prop.PropertyType);

                var method = dbService.GetType().GetMethods().Where(x => x.Name.Contains("EntityAllFields")).FirstOrDefault();

                eps = (List<EntityFieldnfo>)method?.Invoke(dbService, null);

            }

            // When no such method is found, eps is null and the type contributes no joins.
            if (eps == null)
                return;

            var joinfs = eps.Where(x => x.EntityJoinItems.Count > 0).ToList();

            foreach (var item in joinfs)
            {
                foreach (var joinItem in item.EntityJoinItems.Where(x => x.IsAlwaysJoin))
                {
                    // Builds the dotted member path: parent path "Order" and property Customer
                    // give "Order.Customer", and an empty parent path gives just "Customer".
                    string membership = member_full_path + (string.IsNullOrEmpty(member_full_path) ? "" : ".");

                    membership += item.Property.Name;

                    // One join is added per always-join entry; LeftJoin takes mapping, alias and
                    // filter from the field's first join entry, so only the column list comes from
                    // this entry.
                    LeftJoin(item, sourceAsTable, membership, join_columns: joinItem.Columns, dac: dac, use_mapping: true, lvl: lvl + 1);
                }
            }
        }
        #region "Db Use -  Get SQL Request , Enumeration, List "
        /// <summary>
        /// Get One Data from Datasource
        /// </summary>
        public async Task<T> FirstOrDefaultAsync(BaseDac dac = null)
        {
            // Passing a MySqlDac switches the repository to the MySql dialect for this call and
            // for later ones.
            if (dac is MySqlDac)
            {
                DbType = DataBaseTypes.MySql;
            }

            // Custom keeps both the auto joins and any joins already collected; Top 1 limits the
            // query to one row.
            GetOnlyItemsOption opt = new GetOnlyItemsOption { IsMappingInCluded = EntityMappingInCludedTypes.Custom, Top = 1 };

            return await this.FirstOrDefaultAsync(opt, dac);
        }

        public async Task<T> FirstOrDefaultAsync(GetOnlyItemsOption opt, BaseDac dac = null)
        {
            if (dac is MySqlDac)
            {
                DbType = DataBaseTypes.MySql;
            }

            if (opt == null)
                opt = new GetOnlyItemsOption { IsMappingInCluded = EntityMappingInCludedTypes.Custom, Top = 1 };
            else
            {
                // A caller's option object is changed in place, so reusing it later keeps Top at
                // 1.
                opt.Top = 1;
            }

            // Sets the repository-wide read path, not just the path for this call.
            DefaultDataReadType = DataReadTypes.DataReader;
            var res = await GetOnlyItemsAsync(opt, dac);
            return res.FirstOrDefault();
        }

        /// <summary>
        /// 데이터 조회
        /// </summary>
        public async Task<IEnumerable<T>> SelectAsync(BaseDac dac = null)
        {
            if (dac is MySqlDac)
            {
                DbType = DataBaseTypes.MySql;
            }

            DefaultDataReadType = DataReadTypes.DataReader;
            // Every Select overload uses Custom mapping, so auto joins and already collected joins
            // stay in the query.
            var res = await this.GetOnlyItemsAsync(new GetOnlyItemsOption { IsMappingInCluded = EntityMappingInCludedTypes.Custom }, dac );
            return res;
        }


        public async Task<List<T>> SelectListAsync(BaseDac dac = null, int top = 0)
        {
            if (dac is MySqlDac)
            {
                DbType = DataBaseTypes.MySql;
            }

            DefaultDataReadType = DataReadTypes.DataReader;
            // With the default top of 0, dac mode queries with TopCount 0, while repository mode
            // keeps the repository's TopCount.
            GetOnlyItemsOption opt = new GetOnlyItemsOption() { IsMappingInCluded = EntityMappingInCludedTypes.Custom, Top = top };
            List<T> res = (await this.GetOnlyItemsAsync(opt, dac)).ToList();
            return res;
        }
        public async Task<List<T>> SelectListAsync(GetOnlyItemsOption opt, BaseDac dac = null, int top = 0)
        {
            if (dac is MySqlDac)
            {
                DbType = DataBaseTypes.MySql;
            }

            DefaultDataReadType = DataReadTypes.DataReader;
            // top is used only when opt is null; a supplied option keeps its own Top and mapping
            // choice.
            if (opt == null)
                opt = new GetOnlyItemsOption() { IsMappingInCluded = EntityMappingInCludedTypes.Custom, Top = top };

            List<T> res = (await this.GetOnlyItemsAsync(opt, dac)).ToList();
            return res;
        }
        #endregion

        #region "[Entity - Entity CRUD Function]"
        /// <summary>
        /// 하나의 Entity를 업데이트 한다.
        /// </summary>
        public void GetEntityByUpdateItem(T source, T target = default(T), List<EntityFieldnfo> target_fields = null)
        {
            // The one-argument call resolves to the key-lookup overload below, since C# prefers
            // the candidate that needs no default arguments; when no item matches, nothing is
            // copied.
            if (target == null)
            {
                target = this.GetEntityByUpdateItem(source);
            }

            if (target == null)
                return;

            // Without a field list, only EntityUpdateFields are copied onto target.
            if (target_fields == null)
                target_fields = EntityDbService.EntityUpdateFields;

            foreach (var item in target_fields)
            {
                // SetValue copies references for reference-type properties, so a list property
                // ends up shared between source and target.
                item.Property.SetValue(target, item.Property.GetValue(source));
            }
        }
        /// <summary>
        /// Linear scan of Items comparing every key field with Equals; the first item whose keys
        /// all match is returned. With keys (OrderId, LineNo) = (7, 2), an item (7, 3) stops at
        /// LineNo and an item (7, 2) matches. With no key fields isFound stays false and default is
        /// returned.
        /// </summary>
        public T GetEntityByUpdateItem(T newItem)
        {
            T foundItem = default(T);

            var keyFields = EntityDbService.EntityKeyFields.ToList();

            foreach (var oldItem in Items.ToList())
            {
                bool isFound = false;

                foreach (var keyField in keyFields)
                {
                    isFound = keyField.Property.GetValue(oldItem).Equals(keyField.Property.GetValue(newItem));
                    if (!isFound)
                    {
                        break;
                    }
                }

                if (isFound)
                {
                    foundItem = oldItem;
                    break;
                }
            }

            return foundItem;
        }

        /// <summary>
        /// Returns field infos, not names, for EntityFields whose values differ, skipping system
        /// fields; null for either item gives null rather than an empty list. Values are compared
        /// with Equals, so null against a value counts as changed and two nulls do not.
        /// </summary>
        public List<EntityFieldnfo> GetDiffEntityFieldNames(T newItem, T oldItem)
        {
            if (newItem == null || oldItem == null)
                return null;

            List<EntityFieldnfo> diffs = new List<EntityFieldnfo>();

            var fields = this.EntityDbService.EntityFields.ToList();

            foreach (var fe in fields)
            {
                if (fe.IsSystemField)
                    continue;
                object oldItemValue = fe.Property.GetValue(oldItem);
                object newItemValue = fe.Property.GetValue(newItem);

                if (oldItemValue == null && newItemValue == null)
                    continue;
                else if (oldItemValue == null || newItemValue == null)
                    diffs.Add(fe);
                else
                {
                    if (!oldItemValue.Equals(newItemValue))
                        diffs.Add(fe);
                }
            }

            return diffs;
        }
        /// <summary>
        ///  Datatable - Create DataSource For Stand Alone Connection 
        /// </summary>
        public void SetSourceDac()
        {
            // Keeps an existing Dac, otherwise creates one; CreateDac takes the connection string
            // from the current Dac, so a newly created one starts without one. ClearItems raises a
            // Reset, so the dropped items are not flagged for deletion.
            this.Dac = this.Dac == null ? this.CreateDac() : this.Dac;
            this.ClearItems();
        }

        /// <summary>
        /// Save Changes
        /// </summary>
        public List<UpdateItemLog<T>> Save()
        {
            // Pushes pending changes in two passes, synchronously. First each new or updated item
            // gets INSERT or UPDATE text and is replaced by or refreshed from the returned row;
            // then each item flagged for removal and not new gets a DELETE. Only inserts are
            // logged in the returned list.
            List<UpdateItemLog<T>> res = new List<UpdateItemLog<T>>();

            this.Dac = this.Dac == null ? this.CreateDac() : this.Dac;

            if (Dac is MySqlDac)
            {
                DbType = DataBaseTypes.MySql;
            }

            var type = DbType;

            Dac.ClearParameter();
            Dac.Command.CommandType = CommandType.Text;

            // The set is snapshotted with ToList because SetItem and Remove change the collection
            // inside the loop; an item flagged both updated and new takes the UPDATE branch.
            foreach (T item in this.Where(x => x.__IsUpdate.Equals(true) || x.__IsNew.Equals(true)).ToList())
            {
                if (item.__IsUpdate)
                {
                    if (this.IsOnItemStateManager)
                    {
                        // Snapshots are cloned through CloneJson before the write and keep the
                        // item, its state entry and its index for RevertItemStateManager.
                        StateManagersItems.Add(
                            new EntityStateManagerItem<T>
                            {
                                Action = "UPDATE-BEFORE",
                                Date = DateTime.Now,
                                Item = EntityStateManagerItem.CloneJson(item),
                                __StateItem = EntityStateManagerItem.CloneJson((T)item.__objectStateEntry),
                                ItemIdx = this.IndexOf(item),Remark = "Entity-Repository-SaveChange"
                            });
                    }

                    if (OnDBQueryExecuting != null)
                        OnDBQueryExecuting(this, null);

                    Dac.CommandText = EntityDbService.GetUpdateQueryWithItemQuery(item, type);

                    var result = Dac.ExecuteEntityModels<T>(EntityService, EntityDbService).GetAwaiter().GetResult().FirstOrDefault();
                    if (result == null)
                    {
                        // With no returned row the item goes through Remove; because an updated
                        // item is normally not new, RemoveItem only flags it, so it stays in the
                        // list and the DELETE pass below picks it up.
                        this.Remove(item);
                        continue;
                    }

                    // The row returned by the UPDATE replaces the item at its index; the Replace
                    // notification this raises is not handled by the constructor's handler.
                    this.SetItem(this.IndexOf(item), result);
                }
                else if (item.__IsNew)
                {
                    if (this.IsOnItemStateManager)
                    {
                        StateManagersItems.Add(
                            new EntityStateManagerItem<T>
                            {
                                Action = "CREATE-BEFORE",
                                Date = DateTime.Now,
                                Item = EntityStateManagerItem.CloneJson(item),
                                __StateItem = EntityStateManagerItem.CloneJson((T)item.__objectStateEntry),
                                ItemIdx = this.IndexOf(item),Remark = "Entity-Repository-SaveChange"
                            });
                    }

                    if (OnDBQueryExecuting != null)
                        OnDBQueryExecuting(this, null);

                    Dac.CommandText = EntityDbService.GetInsertQueryWithItemQuery(item, type);
                    var result = Dac.ExecuteEntityModels<T>(EntityService, EntityDbService).GetAwaiter().GetResult().FirstOrDefault();
                    if (result == null)
                    {
                        // A new item with no returned row leaves the list at once, because
                        // RemoveItem removes new items outright.
                        this.Remove(item);
                        continue;
                    }
                    else
                    {
                        // 전송된 Update Item를 -> Result에 포인터 연결 시킴                        
                        GetEntityByUpdateItem(result, item, EntityDbService.EntityFields);
                        // The inserted item keeps its place and any outside references to it,
                        // while its flags and state entry are taken from the returned row rather
                        // than reset here.
                        item.__EntityStates = result.__EntityStates;
                        item.__IsNew = result.__IsNew;
                        item.__IsRemove = result.__IsRemove;
                        item.__IsUpdate = result.__IsUpdate;
                        item.__objectStateEntry = result.__objectStateEntry;
                        item.__UpdateFields = result.__UpdateFields;

                        res.Add(new UpdateItemLog<T>() { SaveType = RxEntityChangeType.Insert, Item = item });
                    }
                }
            }

            foreach (T item in this.Where(x => x.__IsRemove.Equals(true) && x.__IsNew.Equals(false)).ToList())
            {
                Dac.CommandText = EntityDbService.GetDeleteQuery(item, DbType);

                // The DELETE text runs as a scalar cast to int; a result other than 1 leaves the
                // item in the list still flagged, so a later Save tries it again.
                var result = (int)Dac.ExecuteScalar();
                if (result == 1)
                {
                    if (this.IsOnItemStateManager)
                    {
                        StateManagersItems.Add(
                            new EntityStateManagerItem<T>()
                            {
                                Action = "DELETE-BEFORE",
                                Date = DateTime.Now,
                                Item = EntityStateManagerItem.CloneJson(item),
                                __StateItem = EntityStateManagerItem.CloneJson((T)item.__objectStateEntry),
                                ItemIdx = this.IndexOf(item),Remark = "Entity-Repository-SaveChange"
                            });
                    }

                    // Adding to RemovedItems first makes the following Remove really take the item
                    // out of the list.
                    this.RemovedItems.Add(item);
                    this.Remove(item);
                }
            }

            // Filters and joins are cleared here, but ordering stays.
            ClearFilters();

            return res;
        }

        /// <summary>
        /// Runs the UPDATE for one item without touching the collection, its flags or the filters,
        /// and returns the first row read back, or default when none comes back.
        /// </summary>
        public async Task<T> OnlyEntityUpdate(T item, BaseDac dac = null)
        {
            if (dac is MySqlDac)
            {
                DbType = DataBaseTypes.MySql;
            }

            var type = DbType;

            if (dac == null)
            {
                dac = this.Dac;
            }

            dac.CommandText = EntityDbService.GetUpdateQueryWithItemQuery(item, type);

            var res = await dac.ExecuteModels<T>();
            return res.FirstOrDefault();
        }


        public async Task<T> OnlyEntityInsert(T item, BaseDac dac = null)
        {
            if (dac is MySqlDac)
            {
                DbType = DataBaseTypes.MySql;
            }

            var type = DbType;
            if (dac == null)
            {
                dac = this.Dac;
            }

            // Same pattern as the update above: the item is not added to the collection, and only
            // the first returned row is passed back.
            dac.CommandText = EntityDbService.GetInsertQueryWithItemQuery(item, type);

            var res = await dac.ExecuteModels<T>();
            return res.FirstOrDefault();
        }

        public async Task OnlyEntitySimpleInsert(T item, BaseDac dac = null)
        {
            var type = DbType;
            if (dac == null)
            {
                dac = this.Dac;
            }

            // Uses GetInsertQuery instead of the WithItem variant and runs it as a non-query, so
            // nothing is read back; unlike the other single-item methods it does not switch DbType
            // for a MySqlDac.
            dac.CommandText = EntityDbService.GetInsertQuery(item, type);

            await dac.ExecuteNonQueryAsync();
        }


        /// <summary>
        /// 새 항목(__IsNew)이면 INSERT 아니면 UPDATE
        /// </summary>
        public async Task<T> OnlyEntityInsertOrUpdate(T item, BaseDac dac = null)
        {
            // Resolving the dac here means the called method always sees a non-null dac, so a
            // MySqlDac held in this.Dac also switches DbType there.
            if (dac == null)
            {
                dac = this.Dac;
            }

            if (item.__IsNew)
                return await OnlyEntityInsert(item, dac);
            else
                return await OnlyEntityUpdate(item, dac);

        }

        /// <summary>
        /// Synchronous; unlike Save it ignores the affected row count and leaves the collection and
        /// flags untouched.
        /// </summary>
        public void OnlyEntityDelete(T item, BaseDac dac = null)
        {
            if (dac is MySqlDac)
            {
                DbType = DataBaseTypes.MySql;
            }

            var type = DbType;

            if (dac == null)
            {
                dac = this.Dac;
            }

            dac.CommandText = EntityDbService.GetDeleteQuery(item, type);

            dac.ExecuteNonQuery();
        }

        #region "Filters"
        /// <summary>
        /// Filters
        /// </summary>
        public List<EntityFilterInfo> Filters
        {
            get
            {
                return _Filters;
            }
            set
            {
                if (object.Equals(_Filters, value)) return;

                _Filters = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Filters)));
            }
        }

        /// <summary>
        /// Resets filters, joins and alias counters on both repository and Dac but not ordering;
        /// the lists are cleared in place, so services holding the same instances are cleared as
        /// well.
        /// </summary>
        public void ClearFilters()
        {
            if (Dac != null)
            {
                Dac.Filters.Clear();
                Dac.ModelContainList.Clear();
                Dac.ExprIndex = 0;
            }

            Filters.Clear();
            ModelContainList.Clear();
            ExprIndex = 0;
        }

        /// <summary>
        /// DbOrderBy
        /// </summary>
        public List<EntityFilterInfo> DbOrderBy
        {
            get
            {
                return _DbOrderBy;
            }
            set
            {
                if (object.Equals(_DbOrderBy, value)) return;

                _DbOrderBy = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(DbOrderBy)));
            }
        }

        /// <summary>
        /// Clears only the repository's ordering; the dac's ordering is cleared in the finally
        /// block of _GetOnlyItemsAsync.
        /// </summary>
        public void ClearDbOrderBy()
        {

            DbOrderBy.Clear();
        }

        public List<EntityJoinInfo> ModelIncludeJoinList
        {
            get
            {
                return _ModelIncludeJoinList;
            }
            set
            {
                if (object.Equals(_ModelIncludeJoinList, value)) return;

                _ModelIncludeJoinList = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(ModelIncludeJoinList)));
            }
        }

        public List<EntityJoinInfo> ModelContainList
        {
            get
            {
                return _ModelContainList;
            }
            set
            {
                if (object.Equals(_ModelContainList, value)) return;

                _ModelContainList = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(ModelContainList)));
            }
        }

        /// <summary>
        /// Clears joins without touching filters or ExprIndex, so later auto aliases keep counting
        /// from where they were.
        /// </summary>
        public void ClearDbLeftInnerJoin()
        {
            ModelContainList.Clear();
        }
        #endregion


        #region "[Entity-StateManager-Function]"

        // use - Entity - StateManger
        bool IsOnItemStateManager
        {
            get
            {
                return _IsOnItemStateManager;
            }
            set
            {
                if (_IsOnItemStateManager == value) return;
                
                _IsOnItemStateManager = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsOnItemStateManager)));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool _IsOnItemStateManager = false;

        /// <summary>
        /// Until closed, Save records a snapshot before each update, insert and successful delete.
        /// </summary>
        public void StartItemStateManager()
        {
            IsOnItemStateManager = true;
        }

        /// <summary>
        /// Stops recording and, by default, discards the snapshots, so a later revert has nothing
        /// to restore.
        /// </summary>
        public void CloseItemStateManager(bool isClearStateItems = true)
        {
            IsOnItemStateManager = false;

            if (isClearStateItems)
                this.StateManagersItems.Clear();
        }

        /// <summary>
        /// SaveChanges 연결 후 Update Item 의 이전 스냅샷 콜렉션(__ObjectState __StateEntryPropertyName) 상태로 되돌리기 초기화
        /// </summary>
        public void RevertItemStateManager()
        {
            // Recording stays off afterwards until StartItemStateManager is called again.
            // Snapshots are replayed newest first by Date: a deleted item is inserted back at its
            // recorded index, and other items overwrite the slot at their recorded index.
            IsOnItemStateManager = false;
            foreach (EntityStateManagerItem<T> stateItem in StateManagersItems.ToList().OrderByDescending(x => x.Date))
            {
                // The state entry is restored before the action is checked, so entries with an
                // unknown action get it too before being discarded.
                stateItem.Item.__objectStateEntry = stateItem.__StateItem;
                switch (stateItem.Action)
                {
                    case "UPDATE-BEFORE":
                        break;
                    case "CREATE-BEFORE":
                        break;
                    case "DELETE-BEFORE":
                        break;
                    default:
                        StateManagersItems.Remove(stateItem);
                        continue;
                }

                // InsertItem raises an Add notification, so a restored deleted item also passes
                // through the constructor's handler; the explicit ModelRaiseEvent call below runs
                // in every case.
                if (stateItem.Action == "DELETE-BEFORE")
                    this.InsertItem(stateItem.ItemIdx, stateItem.Item);
                else
                    this.SetItem(stateItem.ItemIdx, stateItem.Item);
                EntityService.ModelRaiseEvent(stateItem.Item);

                StateManagersItems.Remove(stateItem);
            }
            this.StateManagersItems.Clear();
        }
        #endregion

        /// <summary>
        /// Get Entity Model Your Fields List
        /// </summary>
        public List<EntityFieldnfo> GetFields()
        {
            return EntityDbService.EntityFields;
        }
        /// <summary>
        /// Get Entity Model UpdateFields List
        /// </summary>
        public List<EntityFieldnfo> GetUpdateFields()
        {
            return EntityDbService.EntityUpdateFields;
        }
        /// <summary>
        /// Get Entity Model CreateFields List
        /// </summary>
        public List<EntityFieldnfo> GetCreateFields()
        {
            return EntityDbService.EntityCreateFields;
        }
        /// <summary>
        /// Get Entity Model KeyFields List
        /// </summary>
        public List<EntityFieldnfo> GetKeyFields()
        {
            return EntityDbService.EntityKeyFields;
        }
        #endregion
        #region "ProducerConsumerQueue"
        private static readonly AsyncLock s_lock = new AsyncLock();
        protected virtual void Dispose(bool disposing)
        {
            // Only sets disposedValue on the first call; neither Dac nor the items are touched.
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose(disposing: true);
        }

        #endregion
        bool disposedValue = false;

        #region "Cloneable"
        /// <summary>
        /// Creates a shallow copy of the repository.
        /// </summary>
        public object Clone()
        {
            // MemberwiseClone copies field references, so the clone shares Dac, both services, the
            // filter, ordering and join lists and the underlying item list with the original; a
            // change made through one shows in the other.
            return this.MemberwiseClone();
        }

        #endregion
    }
}
