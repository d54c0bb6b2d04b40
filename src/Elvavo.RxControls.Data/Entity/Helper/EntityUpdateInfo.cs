/*
 * Pairs an entity's old and new instances with the list of fields that changed.
 */
using System.Collections.Generic;

namespace Elvavo.RxControls.Data.Entity
{
    public class EntityUpdateInfo<T> where T:BaseEntity
    {
        public T OldEnttiy { get; set; }
        public T NewEntity { get; set; }

        public List<EntityFieldnfo> UpdatedFields { get; set; }
    }
}
