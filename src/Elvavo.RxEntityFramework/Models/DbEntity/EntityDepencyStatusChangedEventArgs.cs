namespace Elvavo.RxEntityFramework {
    /// <summary>
    /// 数据依赖项状态更改事件参数
    /// </summary>
    public class EntityDepencyStatusChangedEventArgs {

        /// <summary>
        /// 新的依赖项状态
        /// </summary>
        public RxControls.Data.Entity.RxEntityDependencyStatus Status { get; set; }

    }
}
