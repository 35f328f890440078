/*
 * Turns an authored Meta card catalog asset into the runtime MetaCardCatalog by compiling each
 * card in list order and then passing the whole array to the catalog constructor. Each card gets
 * its id, a branch and modifier ids translated enum by enum, tier and costs copied unchanged, and
 * an optional prerequisite id. Content errors surface as InvalidOperationException naming the
 * asset. A null card is reported directly. An ArgumentException from any card-level or
 * catalog-level step is wrapped with the card or catalog name and kept as the inner exception.
 */
using Raid.Content.Gameplay.MetaProgression;
using Raid.Gameplay.MetaProgression;

namespace Raid.Content.Compilation.Gameplay
{
    /// <summary>
    /// Компилятор authoring-каталога карточек Meta-прогрессии в runtime-модель.
    ///
    /// Держит зависимость content-слоя от gameplay без обратной ссылки из gameplay.
    /// </summary>
    public static class MetaCardCatalogCompiler
    {
        /// <summary>
        /// Компилирует карточки с их ветками, платой, prerequisite и модификаторами.
        /// </summary>
        public static MetaCardCatalog Compile(MetaCardCatalogSO source)
        {
            // A null asset is a caller error, so it stays an ArgumentNullException instead of
            // being wrapped like the content errors below.
            if (source == null)
            {
                throw new System.ArgumentNullException(nameof(source));
            }

            // The runtime array has the same length and order as the authored list, so catalog
            // input i is card i of the asset.
            var sourceCards = source.Cards;
            var cards = new MetaCardDefinition[sourceCards.Count];

            for (var index = 0; index < sourceCards.Count; index++)
            {
                var sourceCard = sourceCards[index];
                // The loop stops at the first null entry and never builds a catalog from a partly
                // filled array; the index in the message points the author at the empty slot.
                if (sourceCard == null)
                {
                    throw new System.InvalidOperationException(
                        $"Meta Card Catalog '{source.name}' содержит null-карточку " +
                        $"с индексом {index}.");
                }

                // Failures from CompileCard already arrive as InvalidOperationException carrying
                // the card name, and they propagate from outside the try below unchanged.
                cards[index] = CompileCard(sourceCard);
            }

            // Only the catalog constructor is guarded here, so an ArgumentException about the card
            // set as a whole is reported with the catalog asset name.
            try
            {
                return new MetaCardCatalog(cards);
            }
            catch (System.ArgumentException exception)
            {
                throw new System.InvalidOperationException(
                    $"Не удалось скомпилировать Meta Card Catalog '{source.name}'.",
                    exception);
            }
        }

        /// <summary>
        /// The try spans the id, branch, prerequisite and modifier conversions as well as the
        /// MetaCardDefinition constructor. Any ArgumentException among them becomes an
        /// InvalidOperationException naming this card, including an ArgumentOutOfRangeException
        /// from an unknown enum value.
        /// </summary>
        private static MetaCardDefinition CompileCard(MetaCardDefinitionSO source)
        {
            try
            {
                return new MetaCardDefinition(
                    new Core.MetaProgression.MetaCardId(source.CardId),
                    CompileBranch(source.Branch),
                    source.Tier,
                    source.UnlockExperienceCost,
                    source.SkillPointCost,
                    CompilePrerequisite(source.PrerequisiteCardId),
                    CompileModifiers(source));
            }
            catch (System.ArgumentException exception)
            {
                throw new System.InvalidOperationException(
                    $"Не удалось скомпилировать Meta-карточку '{source.name}'.",
                    exception);
            }
        }

        /// <summary>
        /// Null, empty or whitespace-only text means no prerequisite, so "  " yields null; any
        /// other text becomes a MetaCardId exactly as written, without trimming.
        /// </summary>
        private static Core.MetaProgression.MetaCardId? CompilePrerequisite(
            string prerequisiteCardId)
        {
            return string.IsNullOrWhiteSpace(prerequisiteCardId)
                ? null
                : new Core.MetaProgression.MetaCardId(prerequisiteCardId);
        }

        private static MetaProgressionModifierSet CompileModifiers(MetaCardDefinitionSO source)
        {
            var sourceModifiers = source.Modifiers;
            // A card without modifiers gets MetaProgressionModifierSet.Empty instead of a set
            // built over a zero-length array.
            if (sourceModifiers.Count == 0)
            {
                return MetaProgressionModifierSet.Empty;
            }

            var modifiers = new MetaProgressionModifier[sourceModifiers.Count];
            for (var index = 0; index < sourceModifiers.Count; index++)
            {
                var sourceModifier = sourceModifiers[index];
                // Thrown as an ArgumentException so that CompileCard's catch wraps it together
                // with the other card-level errors.
                if (sourceModifier == null)
                {
                    throw new System.ArgumentException(
                        $"Meta-карточка '{source.name}' содержит null-модификатор " +
                        $"с индексом {index}.",
                        nameof(source));
                }

                modifiers[index] = new MetaProgressionModifier(
                    CompileModifierId(sourceModifier.ModifierId),
                    sourceModifier.Value);
            }

            return new MetaProgressionModifierSet(modifiers);
        }

        /// <summary>
        /// Maps case by case rather than by casting, so the numeric values of the authoring and
        /// runtime enums need not match. A value with no case, such as an integer cast into the
        /// enum, throws ArgumentOutOfRangeException, which CompileCard catches as an
        /// ArgumentException.
        /// </summary>
        private static MetaCardBranch CompileBranch(MetaCardBranchAuthoring branch)
        {
            return branch switch
            {
                MetaCardBranchAuthoring.Health => MetaCardBranch.Health,
                MetaCardBranchAuthoring.Ranged => MetaCardBranch.Ranged,
                MetaCardBranchAuthoring.Laser => MetaCardBranch.Laser,
                MetaCardBranchAuthoring.SkillCapacity => MetaCardBranch.SkillCapacity,
                MetaCardBranchAuthoring.Utility => MetaCardBranch.Utility,
                _ => throw new System.ArgumentOutOfRangeException(
                    nameof(branch),
                    branch,
                    "Авторская ветка Meta-прогрессии не поддерживается.")
            };
        }

        /// <summary>
        /// Translates the fourteen modifier ids case by case in the same way; an authored id with
        /// no entry fails the card instead of falling back to a default.
        /// </summary>
        private static MetaProgressionModifierId CompileModifierId(
            MetaProgressionModifierIdAuthoring id)
        {
            return id switch
            {
                MetaProgressionModifierIdAuthoring.MaxHealth =>
                    MetaProgressionModifierId.MaxHealth,
                MetaProgressionModifierIdAuthoring.RangedDamage =>
                    MetaProgressionModifierId.RangedDamage,
                MetaProgressionModifierIdAuthoring.RangedHealthCost =>
                    MetaProgressionModifierId.RangedHealthCost,
                MetaProgressionModifierIdAuthoring.LaserDamage =>
                    MetaProgressionModifierId.LaserDamage,
                MetaProgressionModifierIdAuthoring.LaserHealthCost =>
                    MetaProgressionModifierId.LaserHealthCost,
                MetaProgressionModifierIdAuthoring.InvulnerabilityDuration =>
                    MetaProgressionModifierId.InvulnerabilityDuration,
                MetaProgressionModifierIdAuthoring.DodgeChance =>
                    MetaProgressionModifierId.DodgeChance,
                MetaProgressionModifierIdAuthoring.SkillCapacity =>
                    MetaProgressionModifierId.SkillCapacity,
                MetaProgressionModifierIdAuthoring.BloodGain =>
                    MetaProgressionModifierId.BloodGain,
                MetaProgressionModifierIdAuthoring.BloodCapacity =>
                    MetaProgressionModifierId.BloodCapacity,
                MetaProgressionModifierIdAuthoring.LaserBloodCost =>
                    MetaProgressionModifierId.LaserBloodCost,
                MetaProgressionModifierIdAuthoring.DashCooldown =>
                    MetaProgressionModifierId.DashCooldown,
                MetaProgressionModifierIdAuthoring.MovementSpeed =>
                    MetaProgressionModifierId.MovementSpeed,
                MetaProgressionModifierIdAuthoring.BloodGuardCost =>
                    MetaProgressionModifierId.BloodGuardCost,
                _ => throw new System.ArgumentOutOfRangeException(
                    nameof(id),
                    id,
                    "Авторский тип Meta-модификатора не поддерживается.")
            };
        }
    }
}
