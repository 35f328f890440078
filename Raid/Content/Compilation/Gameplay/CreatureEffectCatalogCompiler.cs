using System;
using Raid.Content.Gameplay.Effects;
using Raid.Gameplay.Effects;

namespace Raid.Content.Compilation.Gameplay
{
    /// <summary>
    /// Компилятор authoring-каталога эффектов существ в runtime-каталог.
    /// </summary>
    public static class CreatureEffectCatalogCompiler
    {
        /// <summary>
        /// Компилирует эффекты в порядке авторского каталога.
        /// </summary>
        public static CreatureEffectCatalog Compile(CreatureEffectCatalogSO source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            var sourceEffects = source.Effects;
            var effects = new CreatureEffectDefinition[sourceEffects.Count];

            // Effects keep the authored order; a null slot fails with its index and the catalog
            // name. Each effect wraps its own errors with the effect name.
            for (var index = 0; index < sourceEffects.Count; index++)
            {
                var sourceEffect = sourceEffects[index];
                if (sourceEffect == null)
                {
                    throw new InvalidOperationException(
                        $"Creature Effect Catalog '{source.name}' содержит null-эффект " +
                        $"с индексом {index}.");
                }

                effects[index] = CreatureEffectDefinitionCompiler.Compile(sourceEffect);
            }

            // The catalog constructor rejects duplicate effect ids.
            try
            {
                return new CreatureEffectCatalog(effects);
            }
            catch (ArgumentException exception)
            {
                throw new InvalidOperationException(
                    $"Не удалось скомпилировать Creature Effect Catalog '{source.name}'.",
                    exception);
            }
        }
    }
}
