using System;

namespace Raid.Application.Save
{
    /// <summary>
    /// Resolves a persisted effect identifier to its definition.
    /// </summary>
    public interface IRunPlayerEffectSaveCatalog
    {
        /// <summary>
        /// Returns false for identifiers unknown to the catalog.
        /// </summary>
        bool TryGet(Guid effectId, out RunPlayerEffectSaveDefinitionInfo definition);
    }
}
