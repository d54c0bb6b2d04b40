/*
 * Pairs an entity with the change type used when saving it.
 */
namespace Elvavo.RxControls.Data.Entity
{
    public class UpdateItemLog<T> where T:BaseEntity
    {
        public RxEntityChangeType SaveType { get; set; }
        public T Item { get; set; }
    }
}
