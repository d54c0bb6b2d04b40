namespace Elvavo.RxControls.Data.Entity
{
    /// <summary>
    /// EntityJoin 연결 방식
    /// </summary>
    public enum EntityMappingModes
    {
        /// <summary>
        /// SetInclude / SetLeftJoin 으로 요청할 때만 연결
        /// </summary>
        Manual,
        /// <summary>
        /// 조회할 때마다 자동으로 연결
        /// </summary>
        Auto
    }
}
