/*
 * Bundles the parameters of a delayed explosive area hit produced by a dash. These are a
 * player-owned, untargeted area attack that names its source, the area definition and a positive
 * fuse time. The constructor throws on any input that breaks these rules. IsInitialized re-checks
 * the same rules on the stored values, so the default instance reports false.
 */
using System;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Explosions;

namespace Raid.Gameplay.Player
{
    /// <summary>
    /// Stateless-срез явной explosive-gift карточки Dash.
    /// Runtime fuse-состояние и удар исполняются на стороне консумера.
    /// RunCard/progression здесь не ссылается.
    /// </summary>
    public readonly struct PlayerDashExplosiveGiftSnapshot
    {
        /// <summary>
        /// Set only by the constructor; the default struct leaves it false.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>Создает срез взрывного подарка.</summary>
        public PlayerDashExplosiveGiftSnapshot(
            CreatureAttackPayload areaAttack,
            ExplosiveAreaHitDefinition areaDefinition,
            float fuseDuration)
        {
            // The attack must be initialized and must name a source entity. It must also have no
            // intended target, since it is an area hit rather than a hit on one creature.
            if (!areaAttack.IsInitialized ||
                !areaAttack.HasSourceEntity ||
                areaAttack.HasIntendedTarget)
            {
                throw new ArgumentException(
                    "Area attack взрывного подарка должен быть " +
                    "инициализированной untargeted атакой с source.",
                    nameof(areaAttack));
            }

            // The gift is owned by the player; an attack from any other faction is rejected here,
            // just as PlayerDashAttackFrame rejects one.
            if (areaAttack.SourceFaction != CreatureFaction.Player)
            {
                throw new ArgumentException(
                    "Взрывной подарок должен принадлежать Player faction.",
                    nameof(areaAttack));
            }

            if (!areaDefinition.IsInitialized)
            {
                throw new ArgumentException(
                    "Area definition должна быть инициализирована.",
                    nameof(areaDefinition));
            }

            // Zero, negative, NaN and infinite fuse times are rejected; 0.5 passes and 0 throws.
            if (float.IsNaN(fuseDuration) ||
                float.IsInfinity(fuseDuration) ||
                fuseDuration <= 0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(fuseDuration),
                    fuseDuration,
                    "Fuse duration должна быть конечной и положительной.");
            }

            AreaAttack = areaAttack;
            AreaDefinition = areaDefinition;
            FuseDuration = fuseDuration;
            _isInitialized = true;
        }

        /// <summary>Attack ID, source и faction будущего удара.</summary>
        public CreatureAttackPayload AreaAttack { get; }

        /// <summary>Определение формы удара в точке fuse. Обычная атака здесь не смешивается.</summary>
        public ExplosiveAreaHitDefinition AreaDefinition { get; }

        /// <summary>Время задержки до взрыва.</summary>
        public float FuseDuration { get; }

        /// <summary>Был ли срез создан корректным конструктором.</summary>
        public bool IsInitialized =>
            _isInitialized &&
            AreaAttack.IsInitialized &&
            AreaAttack.HasSourceEntity &&
            !AreaAttack.HasIntendedTarget &&
            AreaAttack.SourceFaction == CreatureFaction.Player &&
            AreaDefinition.IsInitialized &&
            !float.IsNaN(FuseDuration) &&
            !float.IsInfinity(FuseDuration) &&
            FuseDuration > 0f;
    }
}
