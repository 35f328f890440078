using System;
using UnityEngine;

namespace Raid.Content.Gameplay.Effects
{
    /// <summary>
    /// One authored change to a creature stat, used by creature effects and run cards.
    /// </summary>
    [Serializable]
    public sealed class CreatureStatModifierAuthoring
    {
        [SerializeField] private CreatureStatIdAuthoring _statId;
        [SerializeField] private CreatureStatModifierModeAuthoring _mode;
        [SerializeField] private float _value;

        public CreatureStatIdAuthoring StatId => _statId;

        public CreatureStatModifierModeAuthoring Mode => _mode;

        public float Value => _value;
    }
}
