using System;

namespace Elvavo.RxControls.Data.Entity
{
    /// <summary>
    /// 컬럼을 INSERT / UPDATE 에 포함할지 설정
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DbApplyActionAttribute : Attribute
    {
        /// <summary>
        /// Both flags are true by default. Set one to false to leave the column out of that
        /// statement only.
        /// </summary>
        public bool IsNew { get; set; } = true;

        public bool IsUpdate { get; set; } = true;
    }
}
