using System.Collections.Generic;

namespace Elvavo.RxEntityFramework {

    /// <summary>
    /// Options for reading only a part of the items
    /// </summary>
    public class GetOnlyItemsOption {

        public int Top { get; set; }

        /// <summary>
        /// Defaults to All and an empty list, so a new option needs no setup.
        /// </summary>
        public EntityMappingInCludedTypes IsMappingInCluded { get; set; } = EntityMappingInCludedTypes.All;

        public List<string> JoinColumns { get; set; } = new List<string>();
    }
}
