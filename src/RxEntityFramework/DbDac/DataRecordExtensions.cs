/*
 * Adds HasColumn to IDataRecord, scanning field names and returning true at the first
 * case-insensitive, culture-invariant match, otherwise false.
 */
using System;
using System.Data;

namespace RxEntityFramework.DbDac
{
    public static class DataRecordExtensions
    {
        public static bool HasColumn(this IDataRecord dr, string columnName)
        {
            for (int i = 0; i < dr.FieldCount; i++)
            {
                if (dr.GetName(i).Equals(columnName, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
