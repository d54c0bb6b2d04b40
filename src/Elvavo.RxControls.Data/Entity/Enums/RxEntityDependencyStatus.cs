namespace Elvavo.RxControls.Data.Entity
{
    /// <summary>
    /// 데이터 의존성(DependcyService) 상태
    /// </summary>
    public enum RxEntityDependencyStatus
    {
        /// <summary>
        /// Stopped is zero, so an unset status reads as Stopped.
        /// </summary>
        Stopped,
        Started
    }
}
