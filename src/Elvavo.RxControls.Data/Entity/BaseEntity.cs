/*
 * Base for every entity. It holds the change-tracking bookkeeping (the __ flags, the changed-field
 * lists and the load-time snapshot) and raises PropertyChanged. ModelRaiseEvent builds an
 * EntityService for the entity's runtime type and calls that service's ModelRaiseEvent on this
 * entity. It skips the call when a handler from that service class is already subscribed, so
 * repeated calls attach tracking only once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Elvavo.RxControls.Data.Entity
{
    /// <summary>
    /// 모든 Entity 의 기본 클래스 (변경 추적 상태)
    /// </summary>
    public class BaseEntity : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 조회 시점의 스냅샷 (DataModelConverter.ToModel)
        /// </summary>
        public object __objectStateEntry { get; set; }
        public bool __IsNew { get; set; }
        public bool __IsUpdate { get; set; }
        public bool __IsRemove { get; set; }
        public List<string> __UpdateFields { get; set; } = new List<string>();
        public List<string> __EntityStates { get; set; } = new List<string>();

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// EntityService&lt;T&gt;.ModelRaiseEvent 와 같은 변경 추적을 한 번만 연결
        /// </summary>
        public void ModelRaiseEvent()
        {
            // GetType gives the runtime subclass, so a Customer gets EntityService<Customer>
            // rather than a service for the base class.
            object service = DataModelConverter.CreateGeneric(typeof(EntityService<>), this.GetType());
            MethodInfo raise = service.GetType().GetMethod(nameof(ModelRaiseEvent));
            if (!IsHandlerRegistered(raise))
            {
                raise.Invoke(service, new object[] { this });
            }
        }

        /// <summary>
        /// method 가 연결한 PropertyChanged 처리기가 이미 있는지 확인
        /// </summary>
        internal bool IsHandlerRegistered(MethodInfo method)
        {
            Type owner = OpenType(method.DeclaringType);
            // Matching uses open generic types, so a handler from EntityService<Customer> matches
            // EntityService<>. It also checks the class enclosing the handler's declaring type, so
            // a handler whose method sits in a class nested in the service matches too. With no
            // subscribers the result is false.
            return PropertyChanged != null && PropertyChanged.GetInvocationList()
                .Any(h => OpenType(h.Method.DeclaringType) == owner || OpenType(h.Method.DeclaringType.DeclaringType) == owner);
        }

        static Type OpenType(Type type)
        {
            return type != null && type.IsGenericType ? type.GetGenericTypeDefinition() : type;
        }
    }
}
