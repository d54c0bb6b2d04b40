namespace Elvavo.RxControls.Data.Entity
{
    /// <summary>
    /// Entity 변경 종류
    /// </summary>
    public enum RxEntityChangeType
    {
        /// <summary>
        /// Values follow declaration order: Insert is 0, Update is 1, Delete is 2.
        /// </summary>
        Insert,
        Update,
        Delete
    }
}
