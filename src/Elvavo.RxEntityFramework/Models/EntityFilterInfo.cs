using System;
using System.Linq.Expressions;
using System.Reflection;
using Elvavo.RxControls.Data.Entity;

namespace Elvavo.RxEntityFramework {
    /// <summary>
    /// 用于实体数据过滤器配置的信息 
    /// </summary>
    public class EntityFilterInfo {

        /// <summary>
        /// 过滤器类型
        /// </summary>
        public FilterTypes FilterType { get; set; } 

        /// <summary>
        /// 条件判断值
        /// </summary>
        public object ParamA { get; set; }

        /// <summary>
        /// 条件判断值
        /// </summary>
        public object ParamB { get; set; }

        /// <summary>
        /// 条件判断值
        /// </summary>
        public object ParamC { get; set; }

        /// <summary>
        /// 条件判断值
        /// </summary>
        public object ParamD { get; set; }

        /// <summary>
        /// ParamA参数的目标类型
        /// </summary>
        public System.Type ParamATargetType { get; set; }

        /// <summary>
        /// ParamB参数的目标类型
        /// </summary>
        public System.Type ParamBTargetType { get; set; }

        /// <summary>
        /// ParamC参数的目标类型
        /// </summary>
        public System.Type ParamCTargetType { get; set; }

        /// <summary>
        /// ParamD参数的目标类型
        /// </summary>
        public System.Type ParamDTargetType { get; set; }

        /// <summary>
        /// 用于临时储存变量的Tag
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// 实体类类型
        /// </summary>
        public System.Type ModelType { get; set; }

        /// <summary>
        /// 成员表达式
        /// </summary>
        public MemberExpression MemberExp { get; set; }

        /// <summary>
        /// 成员属性
        /// </summary>
        public PropertyInfo Property { get; set; }

        /// <summary>
        /// 自定义过滤表达式(匹配格式如 字段 = ?0) 
        /// </summary>
        public string CustomFilterString { get; set; }

        /// <summary>
        /// 排序类型
        /// <para>ascending 是正序 descending是反序</para>
        /// </summary>
        public string OrderByType { get; set; }

        /// <summary>
        /// 原始表达式 用于IsRawCustomFilter为true时不处理当前CustomFilterString
        /// </summary>
        public bool IsRawCustomFilter { get; set; } = false; 

    }
}
