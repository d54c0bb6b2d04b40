namespace Elvavo.RxControls.Data.Entity
{
    /// <summary>
    /// 필터 조건 종류 (EntityDbService.ConvertToOperator 참조)
    /// </summary>
    public enum FilterTypes
    {
        /// <summary>
        /// Values follow declaration order, so Equle is zero and is the default.
        /// </summary>
        Equle,
        Like,
        bLike,
        aLike,
        nLike,
        Between,
        ndOver,
        ndUnder,
        nEqule,
        Over,
        Under,
        In,
        nIn
    }
}
