/*
 * Maps a source column to a target column and table, with a filter type.
 */
namespace Elvavo.RxControls.Data.Entity
{
    public class EntityMap
    {
        public string TargetColumn { get; set; }
        public string SourceColumn { get; set; }

        public string TagetTableName { get; set; }

        public FilterTypes FilterType { get; set; }
    }
}
