/*
 * Checks a meta-progression snapshot against the card loadout rules. It copies the unlocked and
 * active card ids into arrays and accepts the snapshot only when ValidateState reports no failure.
 * A null snapshot is rejected instead of throwing.
 */
using Raid.Application.MetaProgression;
using Raid.Core.MetaProgression;
using Raid.Gameplay.MetaProgression;

namespace Raid.Composition.Gameplay.MetaProgression
{
    public sealed class MetaProgressionSnapshotValidator
        : IMetaProgressionSnapshotValidator
    {
        private readonly MetaCardLoadoutRules _rules;

        public MetaProgressionSnapshotValidator(MetaCardLoadoutRules rules)
        {
            _rules = rules ?? throw new System.ArgumentNullException(nameof(rules));
        }

        public bool IsValid(MetaProgressionSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return false;
            }
            // Sized from the snapshot counts, so a snapshot with no cards passes two empty arrays
            // to the rules.
            var unlocked = new MetaCardId[snapshot.UnlockedCardCount];
            for (var index = 0; index < unlocked.Length; index++)
            {
                unlocked[index] = snapshot.GetUnlockedCardAt(index);
            }
            var active = new MetaCardId[snapshot.ActiveCardCount];
            for (var index = 0; index < active.Length; index++)
            {
                active[index] = snapshot.GetActiveCardAt(index);
            }
            return _rules.ValidateState(unlocked, active) ==
                MetaCardLoadoutFailure.None;
        }
    }
}
