/*
 * A generic record of one state-manager entry (action, item, list index, remark, date), plus a
 * CloneJson extension that deep-copies any object through a Json.NET round trip.
 */
using Newtonsoft.Json;
using System;

namespace Elvavo.RxControls.Data.Entity
{
    public class EntityStateManagerItem<T>
    {
        public string Action { get; set; } = null;
        public T Item { get; set; } = default; // 제네릭 타입 명시
        public object __StateItem { get; set; } = null;
        public int ItemIdx { get; set; } // 리스트 인덱스
        public string Remark { get; set; }
        public DateTime Date { get; set; }
    }

    public static class EntityStateManagerItem
    {
        // DeepClone 메서드
        public static T CloneJson<T>(this T source)
        {
            if (ReferenceEquals(source, null))
            {
                return default;
            }
            // Replace makes deserialization swap out constructor-created collections instead of
            // appending to them. Preserving object references keeps shared instances shared and
            // lets cycles round-trip.
            JsonSerializerSettings settings = new JsonSerializerSettings()
            {
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
            };
            var deserializeObject = JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source, settings), settings);
            return deserializeObject;
        }
    }
}
