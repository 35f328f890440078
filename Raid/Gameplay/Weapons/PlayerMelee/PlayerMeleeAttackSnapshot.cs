/*
 * Records one melee attack as it is launched: its position in the weapon's attack list, the damage
 * payload, the world origin, the facing, the box geometry and a knockback direction worked out
 * once from the facing and angle. FullCenter turns the origin, offsets and size into the centre of
 * the damage box according to the geometry mode. WithOrigin returns a copy at a new origin and
 * keeps every other value, so the box can be moved without rebuilding the payload. IsInitialized
 * also checks the payload again, so the snapshot reports false if the payload does not carry a
 * player source.
 */
using Raid.Core.Space;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Weapons.PlayerMelee
{
    public readonly struct PlayerMeleeAttackSnapshot
    {
        private readonly bool _isInitialized;

        public PlayerMeleeAttackSnapshot(
            int attackIndex,
            CreatureAttackPayload attack,
            WorldPosition2D origin,
            HorizontalFacing facing,
            PlayerMeleeAttackGeometryMode geometryMode,
            float forwardOffset,
            float verticalOffset,
            float width,
            float height,
            float knockbackAngleDegrees)
        {
            // Only a negative index is rejected here; the index is not compared against the
            // weapon's attack count.
            if (attackIndex < 0)
            {
                throw new System.ArgumentOutOfRangeException("attackIndex");
            }

            // The payload must be initialized, name a source entity and come from the Player
            // faction, so a snapshot can only describe a player's attack.
            if (!attack.IsInitialized ||
                !attack.HasSourceEntity ||
                attack.SourceFaction != CreatureFaction.Player)
            {
                throw new System.ArgumentException(
                    "Melee attack должен принадлежать игроку.",
                    "attack");
            }

            // Only Left and Right are accepted, because FullCenter and CreateHitDirection map the
            // facing to a sign of -1 or +1.
            if (facing != HorizontalFacing.Left && facing != HorizontalFacing.Right)
            {
                throw new System.ArgumentOutOfRangeException("facing");
            }

            if (geometryMode != PlayerMeleeAttackGeometryMode.HorizontalFromWeaponMount &&
                geometryMode != PlayerMeleeAttackGeometryMode.VerticalFromBottom)
            {
                throw new System.ArgumentOutOfRangeException("geometryMode");
            }

            if (!IsFinite(forwardOffset) || forwardOffset < 0f)
            {
                throw new System.ArgumentOutOfRangeException("forwardOffset");
            }

            if (!IsFinite(verticalOffset))
            {
                throw new System.ArgumentOutOfRangeException("verticalOffset");
            }

            if (!IsFinite(width) || width <= 0f)
            {
                throw new System.ArgumentOutOfRangeException("width");
            }

            if (!IsFinite(height) || height <= 0f)
            {
                throw new System.ArgumentOutOfRangeException("height");
            }

            AttackIndex = attackIndex;
            Attack = attack;
            Origin = origin;
            Facing = facing;
            GeometryMode = geometryMode;
            ForwardOffset = forwardOffset;
            VerticalOffset = verticalOffset;
            Width = width;
            Height = height;
            // The knockback angle is turned into a direction vector once here and is not stored as
            // degrees.
            HitDirection = CreateHitDirection(facing, knockbackAngleDegrees);
            _isInitialized = true;
        }

        public int AttackIndex { get; }

        public Raid.Gameplay.Combat.CreatureAttackPayload Attack { get; }

        public WorldPosition2D Origin { get; }

        public Raid.Gameplay.Space.HorizontalFacing Facing { get; }

        public PlayerMeleeAttackGeometryMode GeometryMode { get; }

        public float ForwardOffset { get; }

        public float VerticalOffset { get; }

        public float Width { get; }

        public float Height { get; }

        public CreatureHitDirection2D HitDirection { get; }

        /// <summary>
        /// Reads the payload again each time, so its state is checked on every access and not only
        /// at construction.
        /// </summary>
        public bool IsInitialized =>
            _isInitialized &&
            Attack.IsInitialized &&
            Attack.HasSourceEntity &&
            Attack.SourceFaction == CreatureFaction.Player;

        /// <summary>
        /// Geometric center of the full damage box.
        /// </summary>
        public WorldPosition2D FullCenter
        {
            get
            {
                EnsureInitialized();
                // The sign mirrors the horizontal offsets for a left-facing attack.
                float direction = Facing == Raid.Gameplay.Space.HorizontalFacing.Left ? -1f : 1f;
                switch (GeometryMode)
                {
                    case PlayerMeleeAttackGeometryMode.HorizontalFromWeaponMount:
                        // The box begins ForwardOffset in front of the origin and reaches Width
                        // further, so its centre is half a width past that offset: origin (2, 1)
                        // facing Left, ForwardOffset 0.5, Width 1 and VerticalOffset 0 give a
                        // centre of (2 - 1, 1) = (1, 1).
                        return new WorldPosition2D(
                            Origin.X + direction * (ForwardOffset + Width * 0.5f),
                            Origin.Y + VerticalOffset);
                    // ForwardOffset moves the column sideways without adding Width: origin (0, 0)
                    // facing Right, ForwardOffset 0.2, VerticalOffset 0 and Height 2 give a centre
                    // of (0.2, 1).
                    case PlayerMeleeAttackGeometryMode.VerticalFromBottom:
                        // Vertical column rises from the bottom edge; the center sits
                        // half a height above the anchor.
                        return new WorldPosition2D(
                            Origin.X + direction * ForwardOffset,
                            Origin.Y + VerticalOffset + Height * 0.5f);
                    // The constructor admits only the two modes above, and EnsureInitialized has
                    // already thrown for a default snapshot, so a built snapshot does not reach
                    // this branch.
                    default:
                        throw new System.InvalidOperationException(
                            "Geometry mode не поддерживается.");
                }
            }
        }

        private void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                throw new System.InvalidOperationException(
                    "Melee attack snapshot не инициализирован.");
            }
        }

        /// <summary>
        /// Checks initialization first, because the private constructor it calls copies the source
        /// without validating again.
        /// </summary>
        public PlayerMeleeAttackSnapshot WithOrigin(WorldPosition2D origin)
        {
            EnsureInitialized();
            return new PlayerMeleeAttackSnapshot(this, origin);
        }

        /// <summary>
        /// Skips all checks, because each copied value already passed them on the source;
        /// _isInitialized is carried over from the source and not set to true.
        /// </summary>
        private PlayerMeleeAttackSnapshot(PlayerMeleeAttackSnapshot source, WorldPosition2D origin)
        {
            AttackIndex = source.AttackIndex;
            Attack = source.Attack;
            Origin = origin;
            Facing = source.Facing;
            GeometryMode = source.GeometryMode;
            ForwardOffset = source.ForwardOffset;
            VerticalOffset = source.VerticalOffset;
            Width = source.Width;
            Height = source.Height;
            HitDirection = source.HitDirection;
            _isInitialized = source._isInitialized;
        }

        /// <summary>
        /// The cosine gives the horizontal part signed by the facing, and the sine gives the upward
        /// part: Right at 45 degrees gives about (0.707, 0.707), and Left at 0 degrees gives (-1,
        /// 0).
        /// </summary>
        private static CreatureHitDirection2D CreateHitDirection(HorizontalFacing facing, float angleDegrees)
        {
            float direction = facing == HorizontalFacing.Left ? -1f : 1f;
            double radians = angleDegrees * System.Math.PI / 180d;
            return new CreatureHitDirection2D(
                direction * (float)System.Math.Cos(radians),
                (float)System.Math.Sin(radians));
        }

        /// <summary>
        /// Rejects NaN and both infinities, for the offset and size checks in the constructor.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
