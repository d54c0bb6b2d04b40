/*
 * Records query-building instructions on an EntityRepository or a BaseDac without running any
 * query: filters go into a Filters list, sort keys into DbOrderBy, and join descriptions into
 * ModelContainList. Each lambda's body is read as a MemberExpression to get its PropertyInfo, and
 * the lambda's string form is split on "=>" and "." to get a dotted member path. The include
 * methods look up a join already registered for the parent path, so SetLeftJoin for that parent
 * must run first, or the include returns without adding anything. The "2" variants read or write
 * the dac's lists instead of the repository's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Data;
using System.Data.SqlClient;
using Elvavo.RxControls.Data.Entity;
using Elvavo.RxEntityFramework.DbDac;

namespace Elvavo.RxEntityFramework {
    /// <summary>
    /// RxControls DataSource Entity Framework Core EntityRepository
    /// </summary>
    public static class EntityRepositoryExtension {

        /// <summary>
        /// EntityRepository SetFilter ( for the Where Clause )
        /// </summary>
        public static void SetFilter<TSource, TKey>(this EntityRepository<TSource> source
            , Expression<Func<TSource, TKey>> propertyLambda, FilterTypes filterType, object param1, object param2, object param3
            , BaseDac dac = null)
            where TSource : BaseEntity, new() {

            // Stored as ModelType so the filter entry carries the root entity type alongside the
            // property.
            Type type = typeof(TSource);

            // A body that is not a direct member access makes this null, and the next line then
            // throws NullReferenceException.
            MemberExpression member = propertyLambda.Body as MemberExpression;
            // Null when the member is a field rather than a property; the entry is still added
            // with a null Property.
            PropertyInfo propInfo = member.Member as PropertyInfo;

            // A non-null dac takes the filter into its own Filters list and leaves the
            // repository's list untouched; both branches build the same entry.
            if (dac != null) {
                dac.Filters.Add(new EntityFilterInfo {
                    MemberExp = member,
                    Property = propInfo,
                    FilterType = filterType,
                    ModelType = type,
                    ParamA = param1,
                    ParamB = param2,
                    ParamC = param3,
                    ParamATargetType = param1?.GetType(),
                    ParamBTargetType = param2?.GetType(),
                    ParamCTargetType = param3?.GetType()
                });
            }
            else {
                // Each ParamXTargetType records the runtime type of its argument, or null when
                // that argument is null.
                source.Filters.Add(new EntityFilterInfo {
                    MemberExp = member,
                    Property = propInfo,
                    FilterType = filterType,
                    ModelType = type,
                    ParamA = param1,
                    ParamB = param2,
                    ParamC = param3,
                    ParamATargetType = param1?.GetType(),
                    ParamBTargetType = param2?.GetType(),
                    ParamCTargetType = param3?.GetType()
                });
            }
        }

        /// <summary>
        /// EntityRepository SetClearJoin2 
        /// </summary>
        public static EntityRepository<TSource> SetClearJoin2<TSource, TKey>(this EntityRepository<TSource> source
            , BaseDac dac) where TSource : BaseEntity, new() {

            // Clears the join lists on both the repository and the dac; dac must be non-null, and
            // only its list is null-checked. TKey appears in no parameter, so callers must state
            // it explicitly.
            source.ModelContainList.Clear();
            dac.ModelContainList?.Clear();

            return source;
        }

        /// <summary>
        /// EntityRepository SetFilter ( for the Where Clause )
        /// </summary>
        public static EntityRepository<TSource> SetFilter<TSource, TKey>(this EntityRepository<TSource> source
            , Expression<Func<TSource, TKey>> propertyLambda, FilterTypes filterType, object param1)
            where TSource : BaseEntity, new() {

            // Forwards with param2 and param3 null and no dac, so the filter lands in
            // source.Filters; returning source lets calls chain.
            source.SetFilter<TSource, TKey>(propertyLambda, filterType, param1, null, null);

            return source;
        }

        /// <summary>
        /// EntityRepository SetFilter ( for the Where Clause )
        /// </summary>
        public static EntityRepository<TSource> SetFilter2<TSource, TKey>(this EntityRepository<TSource> source
            , Expression<Func<TSource, TKey>> propertyLambda, FilterTypes filterType, object param1
            , BaseDac dac) where TSource : BaseEntity, new() {

            // Same as the overload above, except the dac is passed, so a non-null dac receives the
            // filter instead of the repository.
            source.SetFilter<TSource, TKey>(propertyLambda, filterType, param1, null, null, dac);

            return source;
        }

        /// <summary>
        /// EntityRepository SetFilter ( for the Where Clause )
        /// </summary>
        public static void SetFilter<TSource, TKey>(this EntityRepository<TSource> source
            , Expression<Func<TSource, TKey>> propertyLambda, FilterTypes filterType, object[] paramz)
            where TSource : BaseEntity, new() {

            // Spreads up to three array elements into the three parameters, filling the rest with
            // null; e.g. {5, 10} gives 5, 10, null, and elements past index 2 are ignored. No dac
            // is passed, so the filter always goes to source.Filters.
            source.SetFilter<TSource, TKey>(propertyLambda, filterType
                , (paramz != null && paramz.Length > 0) ? paramz[0] : null
                , (paramz != null && paramz.Length > 1) ? paramz[1] : null
                , (paramz != null && paramz.Length > 2) ? paramz[2] : null
                , null);
        }

        /// <summary>
        /// EntityRepository SetFilter ( for the Where Clause )
        /// </summary>
        public static void SetFilter<TSource>(this EntityRepository<TSource> source
            , string customFilter)
            where TSource : BaseEntity, new() {

            // A raw filter carries only the string: no member, property or model type, with
            // IsRawCustomFilter set.
            source.Filters.Add(new EntityFilterInfo {
                CustomFilterString = customFilter,
                IsRawCustomFilter = true
            });
        }

        /// <summary>
        /// EntityRepository SetFilter ( for the Where Clause )
        /// </summary>
        public static void SetFilter<TSource, TKey>(this EntityRepository<TSource> source
            , Expression<Func<TSource, TKey>> propertyLambda, string customFilter)
            where TSource : BaseEntity, new() {

            // The same member-access requirement as above applies; a non-member body makes the
            // next line throw.
            MemberExpression member = propertyLambda.Body as MemberExpression;
            PropertyInfo propInfo = member.Member as PropertyInfo;

            // Unlike the raw overload, this ties the custom string to a property and leaves
            // IsRawCustomFilter at its default.
            source.Filters.Add(new EntityFilterInfo {
                MemberExp = member,
                Property = propInfo,
                CustomFilterString = customFilter
            });
        }

        /// <summary>
        /// EntityRepository SetOrderby ( for the Order By Clause )
        /// </summary>
        public static EntityRepository<TSource> SetOrderby<TSource, TKey>(this EntityRepository<TSource> source
            , Expression<Func<TSource, TKey>> propertyLambda)
            where TSource : BaseEntity, new() {

            MemberExpression member = propertyLambda.Body as MemberExpression;
            PropertyInfo propInfo = member.Member as PropertyInfo;

            // Each call appends another entry; the same property can be added more than once.
            source.DbOrderBy.Add(new EntityFilterInfo {
                OrderByType = "ASC",
                MemberExp = member,
                Property = propInfo
            });

            return source;
        }

        /// <summary>
        /// EntityRepository SetOrderby ( for the Order By Clause )
        /// </summary>
        public static EntityRepository<TSource> SetOrderby2<TSource, TKey>(this EntityRepository<TSource> source
            , Expression<Func<TSource, TKey>> propertyLambda
            , BaseDac dac)
            where TSource : BaseEntity, new() {

            MemberExpression member = propertyLambda.Body as MemberExpression;
            PropertyInfo propInfo = member.Member as PropertyInfo;

            // Writes to the dac's list but returns the repository for chaining; dac must be
            // non-null.
            dac.DbOrderBy.Add(new EntityFilterInfo {
                OrderByType = "ASC",
                MemberExp = member,
                Property = propInfo
            });

            return source;
        }

        /// <summary>
        /// EntityRepository SetOrderByDescending ( for the Order By Clause )
        /// </summary>
        public static EntityRepository<TSource> SetOrderByDescending<TSource, TKey>(this EntityRepository<TSource> source
            , Expression<Func<TSource, TKey>> propertyLambda)
            where TSource : BaseEntity, new() {
            // The catch only covers ArgumentException; a body that is not a member access raises
            // NullReferenceException, which is not caught here.
            try {

                MemberExpression member = propertyLambda.Body as MemberExpression;
                PropertyInfo propInfo = member.Member as PropertyInfo;

                source.DbOrderBy.Add(new EntityFilterInfo {
                    OrderByType = "DESC",
                    MemberExp = member,
                    Property = propInfo
                });
            }
            catch (ArgumentException) {
                // On ArgumentException nothing has been added, so the repository comes back
                // unchanged.
                return source;
            }

            return source;
        }

        /// <summary>
        /// EntityRepository SetOrderByDescending ( for the Order By Clause )
        /// </summary>
        public static EntityRepository<TSource> SetOrderByDescending2<TSource, TKey>(this EntityRepository<TSource> source
            , Expression<Func<TSource, TKey>> propertyLambda
            , BaseDac dac)
            where TSource : BaseEntity, new() {
            // Same guard as SetOrderByDescending, but the entry goes to dac.DbOrderBy.
            try {

                MemberExpression member = propertyLambda.Body as MemberExpression;
                PropertyInfo propInfo = member.Member as PropertyInfo;

                dac.DbOrderBy.Add(new EntityFilterInfo {
                    OrderByType = "DESC",
                    MemberExp = member,
                    Property = propInfo
                });
            }
            catch (ArgumentException) {
                return source;
            }

            return source;
        }

        /// <summary>
        /// EntityRepository SetLeftJoin ( for the Left Join Clause )
        /// </summary>
        public static EntityRepository<TSource> SetLeftJoin<TSource, TKey>(this EntityRepository<TSource> source
            , Expression<Func<TSource, TKey>> propertyLambda
            , EntityMap[] mapping
            , string joinTableAsName = null
            , string targetFilter = null
            ) where TSource : BaseEntity, new() {

            MemberExpression member = propertyLambda.Body as MemberExpression;
            PropertyInfo propInfo = member.Member as PropertyInfo;

            // The expression prints as text such as "x => x.Customer.Address", which splits into
            // the parameter part and the body part; any other count, e.g. from a nested lambda,
            // throws InvalidDataException.
            var list = propertyLambda.ToString().Split(new string[] { "=>" }, StringSplitOptions.RemoveEmptyEntries);
            if (list.Length != 2) throw new InvalidDataException();

            // " x.Customer.Address" splits into [" x", "Customer", "Address"]; dropping the first
            // segment leaves the member path, joined back as "Customer.Address".
            var lambdaPaths = list[1].Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            lambdaPaths.RemoveAt(0); // remove alias : x
            var lambdaPathAlias = string.Join(".", lambdaPaths);

            // The dotted path becomes the join alias unless joinTableAsName is given; the join
            // kind is fixed as a LEFT OUTER JOIN.
            var joinInfo = new EntityJoinInfo {
                MemberExp = member,
                Property = propInfo,
                TableJoin = "LEFT OUTER JOIN",
                MemberPath = lambdaPaths,
                EntityMapItems = mapping,
                AsName = joinTableAsName ?? lambdaPathAlias,
                TargetFilter = targetFilter
            };

            // Later SetInclude calls find this entry by comparing their parent path with its
            // MemberFullPath.
            source.ModelContainList.Add(joinInfo);

            return source;
        }

        /// <summary>
        /// EntityRepository SetInclude ( for the Select List Column )
        /// </summary>
        public static EntityRepository<TSource> SetInclude<TSource, TKey>(this EntityRepository<TSource> source
            , Expression<Func<TSource, TKey>> propertyLambda, string[] join_columns = null
            , BaseDac dac = null
            ) where TSource : BaseEntity, new() {

            MemberExpression member = propertyLambda.Body as MemberExpression;
            PropertyInfo propInfo = member.Member as PropertyInfo;

            // Same "=>" split and count check as SetLeftJoin.
            var list = propertyLambda.ToString().Split(new string[] { "=>" }, StringSplitOptions.RemoveEmptyEntries);

            if (list.Length != 2) throw new InvalidDataException();

            // Resolves each path segment to a PropertyInfo, starting from the repository's entity
            // type.
            var lambdaPaths = GetLambdaPathProps(list[1], source.EntityType);
            // For "x => x.Customer.Name", alias_path is "Customer.Name" and member_target_path
            // drops the last segment, giving "Customer".
            var alias_path = GetLambdaPathString(list[1]);
            var member_target_path = GetLambdaPathString(list[1], true);


            // A single segment means a direct property of the root entity: First() throws if
            // EntityAllFields holds no field for it, and the fixed alias "P0" is passed.
            if (lambdaPaths.Count == 1) {

                var field = source.EntityDbService.EntityAllFields.Where(x => x.Property == propInfo).First();
                source.LeftJoin(field, "P0", alias_path, join_columns, dac, true);

            }
            else {

                // A deeper path needs the join registered for its parent path; with
                // "Customer.Name" this looks for the entry whose MemberFullPath is "Customer".
                var endPath = source.ModelContainList.Where(x => x.MemberFullPath == member_target_path)
                    .FirstOrDefault();

                // referenced type ( eg. Client wants to include State which is a referenced type value but we don't have a reference property/column for state).
                if (endPath == null) {
                    // No registered parent join: the include is skipped and the repository is
                    // returned unchanged.
                    return source;
                }

                // Looks up the field by column name equal to the property name; if none matches, a
                // null field is passed to LeftJoin.
                var field = GetEntityField(endPath.Property, propInfo.Name);
                source.LeftJoin(field, endPath.AsName, alias_path, join_columns, dac, true);

            }

            return source;
        }

        /// <summary>
        /// EntityRepository SetInclude ( for the Select List Column )
        /// </summary>
        public static EntityRepository<TSource> SetInclude2<TSource, TKey>(this EntityRepository<TSource> source
            , Expression<Func<TSource, TKey>> propertyLambda
            , BaseDac dac, bool mapping = true
            , string[] join_columns = null
            ) where TSource : BaseEntity, new() {

            MemberExpression member = propertyLambda.Body as MemberExpression;
            PropertyInfo propInfo = member.Member as PropertyInfo;

            var list = propertyLambda.ToString().Split(new string[] { "=>" }, StringSplitOptions.RemoveEmptyEntries);

            if (list.Length != 2) throw new InvalidDataException();

            var lambdaPaths = GetLambdaPathProps(list[1], source.EntityType);
            var alias_path = GetLambdaPathString(list[1]);
            var member_target_path = GetLambdaPathString(list[1], true);


            // Same flow as SetInclude, but the mapping flag is forwarded to LeftJoin rather than
            // fixed to true.
            if (lambdaPaths.Count == 1) {

                var field = source.EntityDbService.EntityAllFields.Where(x => x.Property == propInfo).First();
                source.LeftJoin(field, "P0", alias_path, join_columns, dac, mapping);

            }
            else {

                // Here the parent join is looked up in the dac's list, so dac must be non-null on
                // this path and the join must have been registered there.
                var endPath = dac.ModelContainList.Where(x => x.MemberFullPath == member_target_path)
                    .FirstOrDefault();
                // referenced type ( eg. Client wants to include State which is a referenced type value but we don't have a reference property/column for state).
                if (endPath == null) {
                    return source;
                }

                string target_prop_name = propInfo.Name;
                // Inline form of GetEntityField(prop, name): fields of the joined entity, matched
                // on ColumnName.
                List<EntityFieldnfo> efields = GetEntityFields(endPath.Property);
                EntityFieldnfo field = efields.Where(x => x.ColumnName == target_prop_name).FirstOrDefault();
                source.LeftJoin(field, endPath.AsName, alias_path, join_columns, dac, mapping);
            }

            return source;
        }

        /// <summary>
        /// EntityRepository SetInclude ( for the Select List Column )
        /// </summary>
        public static EntityRepository<TSource> SetInclude<TSource, TKey>(this EntityRepository<TSource> source
            , Expression<Func<TSource, TKey>> propertyLambda, string path, string[] join_columns = null
            ) where TSource : BaseEntity, new() {

            MemberExpression member = propertyLambda.Body as MemberExpression;
            PropertyInfo propInfo = member.Member as PropertyInfo;
            var list = propertyLambda.ToString().Split(new string[] { "=>" }, StringSplitOptions.RemoveEmptyEntries);
            if (list.Length != 2) throw new InvalidDataException();

            // Appends the extra path to the lambda body, e.g. " x.Customer" plus "Name" gives "
            // x.Customer.Name", so the path has at least two segments unless path adds none, such
            // as when it is empty.
            var dotsPath = list[1] + "." + path;
            var lambdaPaths = GetLambdaPathProps(dotsPath, source.EntityType);
            var alias_path = GetLambdaPathString(dotsPath);
            var member_target_path = GetLambdaPathString(dotsPath, true);

            if (lambdaPaths.Count == 1) {

                var field = source.EntityDbService.EntityAllFields.Where(x => x.Property == propInfo).First();
                source.LeftJoin(field, "P0", alias_path, join_columns, null, true);

            }
            else {
                // The parent path now comes from the lambda itself, e.g. "Customer" in the example
                // above.
                var endPath = source.ModelContainList.Where(x => x.MemberFullPath == member_target_path)
                    .FirstOrDefault();
                // referenced type ( eg. Client wants to include State which is a referenced type value but we don't have a reference property/column for state).
                if (endPath == null) {
                    return source;
                }

                // The whole path string is used as the column name to find in the joined entity's
                // fields.
                var field = GetEntityField(endPath.Property, path);
                // No dac is passed, so this overload works on the repository only.
                source.LeftJoin(field, endPath.AsName, alias_path, join_columns, null, true);
            }

            return source;
        }
        /// <summary>
        /// Gets the entity fields of the property's entity type
        /// </summary>
        public static List<EntityFieldnfo> GetEntityFields(PropertyInfo prop) {
            List<EntityFieldnfo> fields = null;

            // For a generic list property, the fields come from its element type; otherwise from
            // the property type itself.
            if (prop.PropertyType.IsGenericList()) {
                var serviceType = typeof(EntityDbService<>);
                // Builds an EntityDbService closed over the element type, so fields can be read
                // for a type known only at run time.
                var dbService = serviceType.CreateGeneric(prop.PropertyType.GetTypeInfo().GenericTypeArguments[0]);
                // Takes the first public method whose name contains "EntityAllFields", such as
                // that property's getter, and calls it with no arguments; with no such method,
                // fields stays null.
                var method = dbService.GetType().GetMethods().Where(x => x.Name.Contains("EntityAllFields")).FirstOrDefault();
                fields = (List<EntityFieldnfo>)method?.Invoke(dbService, null);
            }
            else {
                var serviceType = typeof(EntityDbService<>);
                var dbService = serviceType.CreateGeneric(prop.PropertyType);
                var method = dbService.GetType().GetMethods().Where(x => x.Name.Contains("EntityAllFields")).FirstOrDefault();
                fields = (List<EntityFieldnfo>)method?.Invoke(dbService, null);
            }

            return fields;
        }

        /// <summary>
        /// Gets the entity field that belongs to the property
        /// </summary>
        public static EntityFieldnfo GetEntityField(PropertyInfo prop) {

            // Searches the fields of the type the property was obtained from and matches by
            // PropertyInfo equality; returns null when none matches.
            var fields = prop.ReflectedType.GetEntityFieldInfo(true);
            var propField = fields.Where(x => x.Property == prop).FirstOrDefault();
            return propField;
        }

        /// <summary>
        /// Gets the entity field with the given column name
        /// </summary>
        public static EntityFieldnfo GetEntityField(PropertyInfo prop, string findname) {

            // Throws NullReferenceException if GetEntityFields finds no EntityAllFields member and
            // returns null.
            var fields = GetEntityFields(prop);
            // Returns null when no field has that column name; the first match wins if several do.
            var propField = fields.Where(x => x.ColumnName == findname).FirstOrDefault();
            return propField;
        }

        /// <summary>
        /// EntityRepository GetLambdaPaths ( for the Left Join Clause )
        /// </summary>
        private static List<PropertyInfo> GetLambdaPathProps(string lambdaStrings, Type rootType) {

            // A list indexer prints as ".get_Item(0)", so "x.Orders.get_Item(0).Product" becomes
            // "x.Orders.Product" and only property segments remain.
            lambdaStrings = lambdaStrings.Replace(".get_Item(0)", string.Empty);
            var list = lambdaStrings.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            var lambdaPaths = list.ToList();
            lambdaPaths.RemoveAt(0); // remove alias : x

            List<PropertyInfo> rtn = new List<PropertyInfo>();

            foreach (var path in lambdaPaths) {
                // Once the walk has stepped onto a list-typed property, the next segment is
                // searched among the fields of the list's element type; e.g. in "Orders.Product",
                // Product is found in the fields of Order.
                if (rootType.IsGenericList()) {
                    var serviceType = typeof(EntityDbService<>);
                    var dbService = serviceType.CreateGeneric(rootType.GetTypeInfo().GenericTypeArguments[0]);

                    var method = dbService.GetType().GetMethods().Where(x => x.Name.Contains("EntityAllFields")).FirstOrDefault();
                    var fields = (List<EntityFieldnfo>)method?.Invoke(dbService, null);
                    // If no field has that property name, FirstOrDefault returns null and reading
                    // Property throws NullReferenceException.
                    var matchedProp = fields.Where(x => x.Property.Name == path).FirstOrDefault().Property;

                    rtn.Add(matchedProp);
                    // Each matched property's type becomes the root for the next segment, so the
                    // path is resolved one step at a time.
                    rootType = matchedProp.PropertyType;
                }
                else {
                    var matchedProp = rootType.GetProp(path);
                    rtn.Add(matchedProp);
                    rootType = matchedProp.PropertyType;
                }
            }

            return rtn;
        }

        /// <summary>
        /// EntityRepository GetLambdaPaths ( for the Left Join Clause )
        /// </summary>
        private static String GetLambdaPathString(string lambdaStrings, bool isTargetPath = false) {

            // Unlike GetLambdaPathProps, this keeps any "get_Item(0)" segment in the returned
            // path.
            var list = lambdaStrings.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            var lambdaPaths = list.ToList();
            lambdaPaths.RemoveAt(0); // remove alias : x
            // With isTargetPath the last segment is dropped to name the parent: "
            // x.Customer.Address.City" gives "Customer.Address" instead of
            // "Customer.Address.City"; the count check avoids RemoveAt(-1) when only the parameter
            // was present.
            if (isTargetPath && lambdaPaths.Count > 0) {
                lambdaPaths.RemoveAt(lambdaPaths.Count - 1);
            }
            var pathFulls = string.Join(".", lambdaPaths);

            return pathFulls;
        }
    }
}
