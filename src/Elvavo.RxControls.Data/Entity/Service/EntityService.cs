/*
 * Tracks change state on an entity by subscribing to its PropertyChanged event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static Elvavo.RxControls.Data.DataModelConverter;

namespace Elvavo.RxControls.Data.Entity
{
    public class EntityService<T> : IEntityDataService<T> where T : BaseEntity
    {
        public void ModelRaiseEvent(T item)
        {
            // Each call adds another handler. Names in IgnoreList are skipped. With no
            // __objectStateEntry snapshot the item is marked new; otherwise it is marked updated
            // when PublicInstancePropertiesEqual finds differences, and the changed names are
            // stored.
            item.PropertyChanged += (s, e) =>
            {
                if(IgnoreList.Contains(e.PropertyName)) return;
                var oldItem = item.GetType().GetProperty("__objectStateEntry").GetValue(item);

                if (oldItem == null)
                {
                    item.__IsNew = true;
                    return;
                }
                List<string> updatedFields = new List<string>();
                item.__IsUpdate = !PublicInstancePropertiesEqual(oldItem, item, ref updatedFields);
                item.__UpdateFields = updatedFields;
            };
        }
    }
}
