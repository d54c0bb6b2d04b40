using System;

namespace Elvavo.RxControls.Data.Entity
{
    /// <summary>
    /// 탐색 속성의 테이블 연결 정보
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class EntityJoinAttribute : Attribute
    {
        /// <summary>
        /// "Source = Target" 형식의 연결 컬럼
        /// </summary>
        public string[] Mapping { get; set; } = new string[0];

        /// <summary>
        /// 연결 추가 조건 ([AUTO] : 연결 테이블, [PARENT] : 기준 테이블)
        /// </summary>
        public string TargetFilter { get; set; } = "";

        public EntityMappingModes Mode { get; set; } = EntityMappingModes.Manual;

        public string AsName { get; set; } = "[AUTO]";

        /// <summary>
        /// Mapping starts as an empty array, but Columns stays null unless it is set.
        /// </summary>
        public string[] Columns { get; set; }

        public bool IsAlwaysJoin { get; set; }
    }
}
