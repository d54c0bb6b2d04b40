/*
 * One list filter: a property path, a substring or operator-prefixed condition, and display data.
 */
namespace Elvavo.RxControls.Data.Entity
{
    public class EntityFilterCondition
    {
        public string FieldName { get; set; }
        public string Condition { get; set; }
        public string Title { get; set; }
        public object Tag { get; set; }
    }
}
