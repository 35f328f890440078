/*
 * Holds an immutable description of what one dash carries into combat: either a contact attack or
 * an explosive gift, never both, plus the dash facing and a unit hit vector derived from it. Each
 * of the two constructors validates its input and fills every field. The default value is the
 * empty frame returned by None. For a gift frame, Attack holds the gift's area attack, so
 * consumers can read Attack in both cases and use HasContactAttack or HasExplosiveGift to tell
 * which kind it is.
 */
using System;

namespace Raid.Gameplay.Player
{
    /// <summary>
    /// Снимок атаки или объекта, созданного текущим dash.
    /// </summary>
    public readonly struct PlayerDashAttackFrame
    {
        /// <summary>
        /// False only in the default value; HasContactAttack, HasExplosiveGift and IsInitialized
        /// all gate on it, so an empty frame reports no attack of either kind.
        /// </summary>
        private readonly bool _isInitialized;
        private readonly bool _hasContactAttack;
        private readonly Combat.CreatureAttackPayload _attack;
        private readonly PlayerDashExplosiveGiftSnapshot _explosiveGift;
        private readonly Space.HorizontalFacing _direction;
        private readonly Combat.CreatureHitDirection2D _hitDirection;

        /// <summary>Создает режущий контактный dash snapshot.</summary>
        public PlayerDashAttackFrame(
            Combat.CreatureAttackPayload attack,
            Space.HorizontalFacing direction)
        {
            ValidateDirection(direction);
            if (!attack.IsInitialized)
                throw new ArgumentException(
                    "Dash attack payload должен быть инициализирован.",
                    nameof(attack));
            // Only payloads from the Player faction are accepted, so a dash frame cannot carry an
            // attack attributed to another side.
            if (attack.SourceFaction != Combat.CreatureFaction.Player)
                throw new ArgumentException(
                    "Dash attack должен принадлежать Player faction.",
                    nameof(attack));

            _attack = attack;
            _explosiveGift = default;
            _direction = direction;
            // Left gives (-1, 0) and Right gives (1, 0); see CreateHitDirection.
            _hitDirection = CreateHitDirection(direction);
            _hasContactAttack = true;
            _isInitialized = true;
        }

        /// <summary>Создает snapshot dash с заранее подготовленным взрывным подарком.</summary>
        public PlayerDashAttackFrame(
            PlayerDashExplosiveGiftSnapshot explosiveGift,
            Space.HorizontalFacing direction)
        {
            ValidateDirection(direction);
            if (!explosiveGift.IsInitialized)
                throw new ArgumentException(
                    "Explosive gift должен быть инициализирован.",
                    nameof(explosiveGift));

            // Attack is filled from the gift as well, which keeps the Attack check in
            // IsInitialized true for gift frames.
            _attack = explosiveGift.AreaAttack;
            _explosiveGift = explosiveGift;
            _direction = direction;
            _hitDirection = CreateHitDirection(direction);
            _hasContactAttack = false;
            _isInitialized = true;
        }

        /// <summary>Пустой dash frame без атаки и взрывного подарка.</summary>
        public static PlayerDashAttackFrame None => default;

        /// <summary>Контактная атака dash или area attack взрывного подарка.</summary>
        public Combat.CreatureAttackPayload Attack => _attack;

        /// <summary>Explosive gift, зарезервированный вместо обычной контактной атаки.</summary>
        public PlayerDashExplosiveGiftSnapshot ExplosiveGift => _explosiveGift;

        /// <summary>Горизонтальное направление dash.</summary>
        public Space.HorizontalFacing Direction => _direction;

        /// <summary>Направление удара для урона/hit presentation.</summary>
        public Combat.CreatureHitDirection2D HitDirection => _hitDirection;

        /// <summary>Содержит контактную атаку dash.</summary>
        public bool HasContactAttack => _isInitialized && _hasContactAttack;

        /// <summary>Содержит explosive gift.</summary>
        public bool HasExplosiveGift => _isInitialized && ExplosiveGift.IsInitialized;

        /// <summary>Был ли dash attack frame создан явно.</summary>
        public bool IsInitialized =>
            _isInitialized &&
            Attack.IsInitialized &&
            HitDirection.IsInitialized &&
            (HasContactAttack != HasExplosiveGift);

        /// <summary>
        /// Any value other than Left yields +X, but both constructors run ValidateDirection first,
        /// so only Right reaches that branch.
        /// </summary>
        private static Combat.CreatureHitDirection2D CreateHitDirection(
            Space.HorizontalFacing direction) =>
            direction == Space.HorizontalFacing.Left
                ? new Combat.CreatureHitDirection2D(-1.0f, 0.0f)
                : new Combat.CreatureHitDirection2D(1.0f, 0.0f);

        /// <summary>
        /// Rejects every facing except Left and Right, so the hit vector is always purely
        /// horizontal.
        /// </summary>
        private static void ValidateDirection(Space.HorizontalFacing direction)
        {
            if (direction != Space.HorizontalFacing.Left &&
                direction != Space.HorizontalFacing.Right)
            {
                throw new ArgumentOutOfRangeException(nameof(direction));
            }
        }
    }
}
