using System;
using Raid.Application.Save;
using Raid.Gameplay.Effects;

namespace Raid.Composition.Save
{
    /// <summary>
    /// Узкий адаптер каталога эффектов к Application-порту.
    /// Пустой GUID и неизвестный id одинаково означают явное отсутствие
    /// постоянного определения без образования catalog sentinel.
    /// </summary>
    public sealed class RunPlayerEffectSaveCatalogAdapter :
        IRunPlayerEffectSaveCatalog
    {
        private readonly CreatureEffectCatalog _catalog;

        public RunPlayerEffectSaveCatalogAdapter(
            CreatureEffectCatalog catalog)
        {
            _catalog = catalog
                ?? throw new ArgumentNullException(nameof(catalog));
        }

        public bool TryGet(
            Guid effectId,
            out RunPlayerEffectSaveDefinitionInfo definition)
        {
            // An empty GUID returns false before the catalog is asked, with the same result as an
            // unknown id.
            if (effectId == Guid.Empty)
            {
                definition = default;
                return false;
            }

            var typedId = new CreatureEffectId(effectId);
            if (!_catalog.TryGet(
                    typedId,
                    out CreatureEffectDefinition source))
            {
                definition = default;
                return false;
            }

            // Effects without periodic damage report an interval of 0. The persistence flag is
            // true only for the PersistWithinRun policy.
            definition = new RunPlayerEffectSaveDefinitionInfo(
                source.Duration,
                source.MaximumStacks,
                source.PersistencePolicy ==
                    CreatureEffectPersistencePolicy.PersistWithinRun,
                source.HasPeriodicDamage
                    ? source.PeriodicDamage.Interval
                    : 0f);
            return true;
        }
    }
}
