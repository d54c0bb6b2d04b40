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
            var model = item;
            item.PropertyChanged += (s, e) =>
            {
                if(IgnoreList.Contains(e.PropertyName)) return;
                var oldItem = item.GetType().GetProperty("__objectStateEntry").GetValue(item);
                var newItem = item;

                if (oldItem == null)
                {
                    newItem.__IsNew = true;
                    return;
                }
                List<string> updatedFields = new List<string>();
                model.__IsUpdate = !PublicInstancePropertiesEqual(oldItem, newItem, ref updatedFields);
                model.__UpdateFields = updatedFields;
            };
        }
    }
}
