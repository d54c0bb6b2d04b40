/*
 * Describes a change to a BaseEntity-derived type: Entity and oldEntity values, an Items list that
 * starts empty, the change kind, a message type string, and UpdateFields, which stays null until
 * set.
 */
using Elvavo.RxControls.Data.Entity;

namespace Elvavo.RxEntityFramework
{
    public class EntityChangedEventArgs<T> where T: BaseEntity
    {
        public EntityChangedEventArgs() { }
        public T Entity { get; set; }

        public T oldEntity { get; set; }

        public System.Collections.Generic.List<T> Items { get; set; } = new System.Collections.Generic.List<T>();

        public RxEntityChangeType ChangeType { get; set; }
        
        public string MessageType { get; set; }

        public System.Collections.Generic.List<EntityFieldnfo> UpdateFields { get; set; } 
    }
}
