/*
 * Entry point for the V2 query API: EntityContext.For<T>() creates a typed context, and its
 * Select(dac) starts a new EntityQuerySession bound to that dac.
 */
using Elvavo.RxControls.Data.Entity;
using Elvavo.RxEntityFramework.V2.Query;

namespace Elvavo.RxEntityFramework.V2 {

    public static class EntityContext {

        public static EntityContext<T> For<T>() where T : BaseEntity, new() {
            return new EntityContext<T>();
        }

    }

    public sealed class EntityContext<T> where T : BaseEntity, new() {

        public EntityQuerySession<T> Select(DbDac.BaseDac dac) {
            return new EntityQuerySession<T>(dac);
        }
    }
}
