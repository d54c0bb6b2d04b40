using System;

namespace Elvavo.RxEntityFramework {
    /// <summary>
    /// 数据依赖项操作错误事件参数 
    /// </summary>
    public class EntityDepencyErrorEventArgs {

        /// <summary>
        /// 提示信息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 异常实例
        /// </summary>
        public Exception Error { get; set; }
    }
}
