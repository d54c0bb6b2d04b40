/*
 * Drops the time of day from a DateTime, keeping midnight of the same date; the nullable overload
 * passes null through.
 */
using System;
using System.Linq.Expressions;

namespace Elvavo.RxEntityFramework.V2.Query {
    public static class DbFx {

        public static DateTime SmallDate(DateTime value) {
            return value.Date;
        }

        public static DateTime? SmallDate(DateTime? value) {
            return value == null ? (DateTime?)null : value.Value.Date;
        }
    }
}
