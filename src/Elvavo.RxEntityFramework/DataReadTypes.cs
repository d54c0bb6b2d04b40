namespace Elvavo.RxEntityFramework {

    /// <summary>
    /// How a read binds its rows: through a DataTable (DataCommand) or a DbDataReader (DataReader)
    /// </summary>
    public enum DataReadTypes {
        /// <summary>
        /// DataCommand is zero, so an unset value selects DataCommand.
        /// </summary>
        DataCommand,
        DataReader
    }
}
