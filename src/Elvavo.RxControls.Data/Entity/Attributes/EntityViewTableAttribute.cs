using System;

namespace Elvavo.RxControls.Data.Entity
{
    /// <summary>
    /// 조회할 때 테이블 대신 사용할 뷰(테이블)
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class EntityViewTableAttribute : Attribute
    {
        /// <summary>
        /// AllowMultiple is not set, so a class carries at most one view table.
        /// </summary>
        public EntityViewTableAttribute(string selectViewTable)
        {
            this.SelectViewTable = selectViewTable;
        }

        public string SelectViewTable { get; set; }
    }
}
