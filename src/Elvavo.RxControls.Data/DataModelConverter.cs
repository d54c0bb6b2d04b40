/*
 * Maps ADO.NET results to objects by reflection: each public property with a setter is filled from
 * the DataRow column or current DbDataReader field of the same name, optionally prefixed, with
 * DBNull, enum and nullable handling and ChangeType for conversion. When the target type has an
 * __objectStateEntry property, mapping also stores there a second instance holding the same
 * values. The DataRow paths look up columns themselves, while the reader paths take column names
 * and properties precomputed by the caller. The remaining helpers compare or copy objects property
 * by property and list their mappable properties, filtering through the shared IgnoreList.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Security;
using Microsoft.Data.SqlClient;
using Elvavo.RxControls.Data.Entity;

namespace Elvavo.RxControls.Data
{
    public class DataModelConverter
    {
        /// <summary>
        /// Bookkeeping property names that row mapping, the state-entry copy,
        /// PublicInstancePropertiesEqual, GetFieldInfoList and the two-argument
        /// PublicInstancePropertiesCopy all skip, so these are never filled from columns, compared
        /// or copied by those methods.
        /// </summary>
        private static string[] m_ignoreList = new string[] { "__objectStateEntry", "ModelState", "__validationResult", "__IsNew", "__IsUpdate", "__IsRemove", "__UpdateFields", "__EntityStates" };
        public static string[] IgnoreList
        {
            get {
                return m_ignoreList;
            }
        }

        /// <summary>
        ///  DataSet/DataTable/DataRow 轉泛型集合、Entity Model
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data"></param>        
        /// <returns></returns>
        [SecuritySafeCritical]
        public static T ToModel<T>(DataRow data)
        {
            // T needs a public parameterless constructor; properties with no matching column keep
            // whatever that constructor set.
            object instance = Activator.CreateInstance(typeof(T));
            Type t = instance.GetType();

            // Set the properties.
            foreach (PropertyInfo oProp in t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty))
            {
                
                if (IgnoreList.Contains(oProp.Name))
                {
                    continue;
                }
                // Properties without a setter cannot be filled and are skipped.
                if (oProp.SetMethod == null)
                {
                    continue;
                }
                try
                {
                    // Columns are matched through DataColumnCollection.Contains, which ignores
                    // case, so a column ORDERID fills a property OrderId.
                    string fieldName = oProp.Name;
                    // Find the field in the Data Row using the column name that matches the property name.
                    if (data.Table.Columns.Contains(fieldName))
                    {
                        object value = data[fieldName];
                        // A database null writes null only into string properties; every other
                        // type keeps its constructor value, so an int stays 0 and an int? stays
                        // null unless the constructor set them otherwise.
                        if (value == System.DBNull.Value)
                        {
                            if(oProp.PropertyType.Name == "String")  //字串給null
                                oProp.SetValue(instance, null, null); // Set the value.
                            continue;
                        }
                        // Enum.ToObject reads the column value as the enum's underlying number, so
                        // a stored 2 becomes whichever member has value 2, even if no member is
                        // declared with it.
                        if (oProp.PropertyType.IsEnum)
                        {
                            oProp.SetValue(instance, Enum.ToObject(oProp.PropertyType, value), null);
                        }
                        else
                        {                            
                            // Other types, nullable ones included, go through ChangeType, e.g. a
                            // long 7 for an int property becomes int 7.
                            oProp.SetValue(instance, ChangeType(value, oProp.PropertyType), null);
                        }
                    }
                }
                catch (Exception )
                {
                    throw;
                }
            }

            // When the type declares __objectStateEntry, a second instance of the same type is
            // created, stored in that property and given the values just mapped; because
            // __objectStateEntry is in IgnoreList, the copy never points back to itself.
            if (t.GetProperty("__objectStateEntry") != null)
            {
                PropertyInfo stateEntryProperty = t.GetProperty("__objectStateEntry");
                object stateEntry = Activator.CreateInstance(typeof(T));
                stateEntryProperty.SetValue(instance, stateEntry, null);

                // Set the properties.
                foreach (PropertyInfo oProp in t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty))
                {
                    if (IgnoreList.Contains(oProp.Name))
                    {
                        continue;
                    }
                    if (oProp.SetMethod == null)
                    {
                        continue;
                    }
                    // Values are assigned as they are, so reference-type values such as byte
                    // arrays are shared between the model and its state entry, while value types
                    // are copied.
                    oProp.SetValue(stateEntry, t.GetProperty(oProp.Name).GetValue(instance, null), null);
                }
            }

            return (T)instance;
        }

        /// <summary>
        /// Reader variant for mapping many records: rdr must already be on a record, rdr_columns
        /// lists its column names and props the properties to fill, both computed once by the
        /// caller and reused per row. The state-entry copy below still walks every public property
        /// of the type, not only props.
        /// </summary>
        public static T ToModel<T>(DbDataReader rdr, List<string> rdr_columns, PropertyInfo[] props)
        {
            object instance = Activator.CreateInstance(typeof(T));
            Type t = instance.GetType();

            // Set the properties.
            foreach (PropertyInfo oProp in props)
            {

                if (IgnoreList.Contains(oProp.Name))
                {
                    continue;
                }
                if (oProp.SetMethod == null)
                {
                    continue;
                }
                try
                {
                    string fieldName = oProp.Name;
                    // List<string>.Contains is exact and case-sensitive, unlike the DataRow
                    // overloads, so rdr_columns must spell names exactly as the properties do.
                    if (rdr_columns.Contains(fieldName))
                    {
                        object value = rdr[fieldName];
                        if (value == System.DBNull.Value)
                        {
                            if (oProp.PropertyType.Name == "String")  //字串給null
                                oProp.SetValue(instance, null, null); // Set the value.
                            continue;
                        }
                        if (oProp.PropertyType.IsEnum)
                        {
                            oProp.SetValue(instance, Enum.ToObject(oProp.PropertyType, value), null);
                        }
                        else
                        {
                            oProp.SetValue(instance, ChangeType(value, oProp.PropertyType), null);
                        }
                    }
                }
                catch (Exception )
                {
                    throw;
                }
            }

            if (t.GetProperty("__objectStateEntry") != null)
            {
                PropertyInfo stateEntryProperty = t.GetProperty("__objectStateEntry");
                object stateEntry = Activator.CreateInstance(typeof(T));
                stateEntryProperty.SetValue(instance, stateEntry, null);

                // Set the properties.
                foreach (PropertyInfo oProp in t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty))
                {
                    if (IgnoreList.Contains(oProp.Name))
                    {
                        continue;
                    }
                    if (oProp.SetMethod == null)
                    {
                        continue;
                    }
                    oProp.SetValue(stateEntry, t.GetProperty(oProp.Name).GetValue(instance, null), null);
                }
            }
            return (T)instance;
        }

        /// <summary>
        /// Non-generic form for callers that only have a Type at run time; with asName set, columns
        /// are looked up under a prefix, which lets several models be filled from one row whose
        /// columns carry different prefixes.
        /// </summary>
        public static object ToModel(Type type, DataRow data, string asName = null)
        {
            object instance = Activator.CreateInstance(type);

            // Set the properties.
            foreach (PropertyInfo oProp in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty))
            {
                if (IgnoreList.Contains(oProp.Name))
                {
                    continue;
                }
                if (oProp.SetMethod == null)
                {
                    continue;
                }
                try
                {
                    string fieldName = oProp.Name;
                    // With asName "Cust" and property Name, the column looked up is Cust_Name; a
                    // null or empty asName uses the bare property name.
                    if(!String.IsNullOrEmpty(asName))
                    {
                        fieldName = String.Format("{0}_{1}", asName, oProp.Name);
                    }
                    // Find the field in the Data Row using the column name that matches the property name.
                    if (data.Table.Columns.Contains(fieldName))
                    {
                        object value = data[fieldName];
                        if (value == System.DBNull.Value)
                        {
                            if (oProp.PropertyType.Name == "String")  //字串給null
                                oProp.SetValue(instance, null, null); // Set the value.
                            continue;
                        }
                        if (oProp.PropertyType.IsEnum)
                        {
                            oProp.SetValue(instance, Enum.ToObject(oProp.PropertyType, value), null);
                        }
                        else
                        {                            
                            oProp.SetValue(instance, ChangeType(value, oProp.PropertyType), null);
                        }
                    }
                }
                catch (Exception )
                {
                    throw;
                }
            }

            if (type.GetProperty("__objectStateEntry") != null)
            {
                PropertyInfo stateEntryProperty = type.GetProperty("__objectStateEntry");
                object stateEntry = Activator.CreateInstance(type);
                stateEntryProperty.SetValue(instance, stateEntry, null);

                // Set the properties.
                foreach (PropertyInfo oProp in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty))
                {
                    if (IgnoreList.Contains(oProp.Name))
                    {
                        continue;
                    }
                    if (oProp.SetMethod == null)
                    {
                        continue;
                    }
                    oProp.SetValue(stateEntry, type.GetProperty(oProp.Name).GetValue(instance, null), null);
                }
            }

            return instance;
        }

        /// <summary>
        /// Combines the reader inputs with the asName prefix; rdr_columns must hold the prefixed
        /// names, e.g. Cust_Name, since they are matched exactly.
        /// </summary>
        public static object ToModel(Type type, DbDataReader rdr, string asName, List<string> rdr_columns, PropertyInfo[] props)
        {
            object instance = Activator.CreateInstance(type);

            // Set the properties.
            foreach (PropertyInfo oProp in props)
            {
                if (IgnoreList.Contains(oProp.Name))
                {
                    continue;
                }
                if (oProp.SetMethod == null)
                {
                    continue;
                }
                try
                {
                    string fieldName = oProp.Name;
                    if (!String.IsNullOrEmpty(asName))
                    {
                        fieldName = String.Format("{0}_{1}", asName, oProp.Name);
                    }
                    if (rdr_columns.Contains(fieldName))
                    {
                        object value = rdr[fieldName];
                        if (value == System.DBNull.Value)
                        {
                            if (oProp.PropertyType.Name == "String")  //字串給null
                                oProp.SetValue(instance, null, null); // Set the value.
                            continue;
                        }
                        if (oProp.PropertyType.IsEnum)
                        {
                            oProp.SetValue(instance, Enum.ToObject(oProp.PropertyType, value), null);
                        }
                        else
                        {
                            oProp.SetValue(instance, ChangeType(value, oProp.PropertyType), null);
                        }
                    }
                }
                catch (Exception )
                {
                    throw;
                }
            }

            if (type.GetProperty("__objectStateEntry") != null)
            {
                PropertyInfo stateEntryProperty = type.GetProperty("__objectStateEntry");
                object stateEntry = Activator.CreateInstance(type);
                stateEntryProperty.SetValue(instance, stateEntry, null);

                // Set the properties.
                foreach (PropertyInfo oProp in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty))
                {
                    if (IgnoreList.Contains(oProp.Name))
                    {
                        continue;
                    }
                    if (oProp.SetMethod == null)
                    {
                        continue;
                    }
                    oProp.SetValue(stateEntry, type.GetProperty(oProp.Name).GetValue(instance, null), null);
                }
            }

            return instance;
        }

        //-------------------------------
        // Public methods
        //-------------------------------
        public static object ChangeType(object value, Type conversion)
        {
            var t = conversion;

            // For Nullable<T> targets a null value returns null and anything else converts to the
            // underlying type, e.g. a long 5 for an int? property becomes int 5, which SetValue
            // accepts.
            if (t.IsGenericType && t.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
            {
                if (value == null) return null;
                t = Nullable.GetUnderlyingType(t);
            }
            // Convert.ChangeType needs value to implement IConvertible and throws when it does
            // not, or when value is null and t is a value type; the mapping methods filter out
            // DBNull before calling here.
            return Convert.ChangeType(value, t);
        }

        public static List<T> ToModels<T>(DataTable dt)
        {
            // Maps each row in order through the DataRow ToModel<T>; an empty table yields an
            // empty list. The list comes from CreateGeneric and is held as dynamic, so Add and the
            // final return bind at run time.
            Type argument = typeof(T);
            dynamic list = CreateGeneric(typeof(List<>), argument);

            foreach (DataRow dr in dt.Rows)
            {
                var model = ToModel<T>(dr);
                list.Add(model);
            }

            return list;
        }

        public static object CreateGeneric(Type generic, Type innerType, params object[] args)
        {
            // Closes a one-parameter generic definition over innerType and calls the constructor
            // matching args, e.g. (typeof(List<>), typeof(int), 10) gives a new List<int> with
            // capacity 10.
            Type specificType = generic.MakeGenericType(new System.Type[] { innerType });
            return Activator.CreateInstance(specificType, args);
        }


        //-------------------------------
        // Public Static methods - compare
        //-------------------------------

        /// <summary>
        /// Compare 2 objects, the lookup is only on all public instance properties.
        /// </summary>
        /// <param name="updateitems">output update columns</param>
        /// <returns>return true when equal</returns>
        public static bool PublicInstancePropertiesEqual(object self, object to, ref List<string> updateitems)
        {
            // If either argument is null the result is plain reference equality, so two nulls are
            // equal, and updateitems is left untouched.
            if (self != null && to != null)
            {
                bool ret = true;
                // updateitems may be null when only the verdict is wanted; otherwise it is emptied
                // first and ends holding the names of the differing properties.
                if (updateitems != null)
                    updateitems.Clear();
                // Properties come from self's runtime type and are also read from to, so to must
                // be that type or derived from it, or GetValue throws.
                Type type = self.GetType();
                foreach (PropertyInfo pi in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!IgnoreList.Contains(pi.Name))
                    {
                        // Properties without a getter, with a virtual getter, or without a setter
                        // are left out of the comparison; C# also marks getters that implement an
                        // interface property as virtual.
                        if (pi.GetGetMethod() == null || pi.GetGetMethod().IsVirtual)
                            continue;
                        if (pi.SetMethod == null)
                        {
                            continue;
                        }


                        object valueSelf = type.GetProperty(pi.Name).GetValue(self, null);
                        object valueTo = type.GetProperty(pi.Name).GetValue(to, null);
                        // The != compares references, so boxed values such as two ints of 5 always
                        // differ there and Equals decides; a null on only one side counts as a
                        // difference, two nulls do not.
                        if (valueSelf != valueTo && (valueSelf == null || !valueSelf.Equals(valueTo)))
                        {
                            if (updateitems != null)
                                updateitems.Add(pi.Name);
                            ret = false;
                        }
                    }
                }
                return ret;
            }
            else
                return self == to;
        }

        //-------------------------------
        // Public Static methods - Copy
        // https://stackoverflow.com/questions/2202668/generic-method-to-copy-all-public-instance-properties-when-inheriting-from-the-s/2203796#2203796
        //-------------------------------

        /// <summary>
        /// Copy the public instance properties of self to the same-named properties of to,
        /// skipping the names given in ignore.
        /// </summary>
        /// <param name="self"></param>
        /// <param name="to"></param>
        /// <param name="ignore"></param>
        public static void PublicInstancePropertiesCopy(object self, object to, params string[] ignore)
        {
            // Does nothing when either object is null; values are read from self and written to to
            // by property name.
            if (self != null && to != null)
            {
                Type type = self.GetType();
                // Names in ignore are matched exactly and case-sensitively; passing no ignore
                // names copies every settable property, including those in IgnoreList.
                var arrIgnore = new List<string>(ignore);
                foreach (PropertyInfo pi in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty))
                {
                    if (!arrIgnore.Contains(pi.Name))
                    {

                        if (pi.SetMethod == null)
                        {
                            continue;
                        }

                        object value = type.GetProperty(pi.Name).GetValue(self, null);
                        // The target property is found by name on to's own type, so to need not
                        // share self's type, but it must have a same-named property that can take
                        // the value, or the call throws.
                        to.GetType().GetProperty(pi.Name).SetValue(to, value, null);
                    }
                }
            }
        }

        public static void PublicInstancePropertiesCopy(object self, object to)
        {
            // Default copy that skips the bookkeeping names in IgnoreList.
            DataModelConverter.PublicInstancePropertiesCopy(self, to, IgnoreList);
        }

        public static List<PropertyInfo> GetFieldInfoList(object self)
        {
            List<PropertyInfo> fieldInfoList = new List<PropertyInfo>();
            // self must not be null; the result lists self's public settable properties outside
            // IgnoreList, in the order reflection returns them.
            Type type = self.GetType();
            foreach (PropertyInfo pi in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty))
            {
                if (!IgnoreList.Contains(pi.Name))
                {


                    if (pi.SetMethod == null)
                    {
                        continue;
                    }

                    fieldInfoList.Add(pi);
                }
            }
            return fieldInfoList;
        }
    }
}
