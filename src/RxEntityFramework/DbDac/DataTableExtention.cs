/*
 * Wraps each DataTable row in a DynamicObject so columns read as dynamic members, e.g. row.Name
 * returns the Name column; the query is deferred, so rows are wrapped as the sequence is
 * enumerated.
 */
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;

namespace RxEntityFramework.DbDac
{
    public static class DataTableExtention
    {
        public static IEnumerable<dynamic> AsDynamicEnumerable(this DataTable table)
        {
            return from row in table.AsEnumerable() select new DynamicRow(row);
        }
        private sealed class DynamicRow : DynamicObject
        {
            private readonly DataRow _row;

            internal DynamicRow(DataRow row)
            {
                _row = row;
            }
            public override bool TryGetMember(System.Dynamic.GetMemberBinder binder, out object result)
            {
                // Column lookup ignores case; an unknown name returns false, making the binder
                // throw rather than yield null, and DBNull values come back unchanged.
                var hasColumn = _row.Table.Columns.Contains(binder.Name);
                result = hasColumn ? _row[binder.Name] : null;
                return hasColumn;
            }
        }
    }
}
