/*
 * Contract for a service that attaches change tracking to an entity.
 */
namespace Elvavo.RxControls.Data.Entity
{
    public interface IEntityDataService<T> where T : BaseEntity
    {
        void ModelRaiseEvent(T item);
    }
}
