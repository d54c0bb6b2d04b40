namespace Elvavo.RxEntityFramework {

    /// <summary>
    /// Which joins a read includes (GetOnlyItemsOption.IsMappingInCluded)
    /// </summary>
    public enum EntityMappingInCludedTypes {
        All,
        /// <summary>
        /// Drops every join before the select is built.
        /// </summary>
        None,
        /// <summary>
        /// Skips automatic joins when a DAC is passed.
        /// </summary>
        OnlyInclude,
        Custom
    }
}
