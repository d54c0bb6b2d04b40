using System;

namespace Elvavo.RxControls.Data.Entity
{
    /// <summary>
    /// 값이 없을 때 INSERT / UPDATE 에 쓰는 DB 값 (예: getdate())
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class DbValueAttribute : Attribute
    {
        public enum ApplyOptions
        {
            /// <summary>
            /// Value 를 SQL 식 그대로 사용
            /// </summary>
            Compulsion,
            /// <summary>
            /// Value 를 값으로 사용
            /// </summary>
            NullOrEmpty
        }

        public DbValueAttribute(object value)
        {
            this.Value = value;
        }

        public object Value { get; set; }

        /// <summary>
        /// By default the value is applied on insert only. IsUpdate must be set for updates too.
        /// </summary>
        public bool IsNew { get; set; } = true;

        public bool IsUpdate { get; set; } = false;

        public ApplyOptions ApplyOption { get; set; } = ApplyOptions.Compulsion;
    }
}
