/*
 * Holds one immutable snapshot of the player: identity, body, requested horizontal speed, facing,
 * jump, dash and aim. The shorter constructors fill in missing parts and chain to the
 * seven-argument one, which is the only place validation happens. Each With method copies all
 * current values, replaces one part and goes back through that constructor. Every derived state is
 * therefore checked again, and the original value is left as it was.
 */
using System;
using Raid.Gameplay.Aiming;
using Raid.Gameplay.Bodies;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Player
{
    public readonly struct PlayerState
    {
        /// <summary>
        /// Derives the starting jump state from whether the body's contacts report it grounded,
        /// then continues with default dash and aim.
        /// </summary>
        public PlayerState(
            EntityId id,
            BodyState body,
            float requestedHorizontalSpeed,
            HorizontalFacing facing)
            : this(
                id,
                body,
                requestedHorizontalSpeed,
                facing,
                PlayerJumpState.CreateInitial(body.Contacts.IsGrounded))
        {
        }

        /// <summary>
        /// Starts the dash state from PlayerDashState.CreateInitial with the given facing.
        /// </summary>
        public PlayerState(
            EntityId id,
            BodyState body,
            float requestedHorizontalSpeed,
            HorizontalFacing facing,
            PlayerJumpState jump)
            : this(
                id,
                body,
                requestedHorizontalSpeed,
                facing,
                jump,
                PlayerDashState.CreateInitial(0, facing))
        {
        }

        /// <summary>
        /// Derives the aim from the facing through AimState2D.FromFacing; the resulting aim still
        /// has to pass the initialization check below.
        /// </summary>
        public PlayerState(
            EntityId id,
            BodyState body,
            float requestedHorizontalSpeed,
            HorizontalFacing facing,
            PlayerJumpState jump,
            PlayerDashState dash)
            : this(
                id,
                body,
                requestedHorizontalSpeed,
                facing,
                jump,
                dash,
                AimState2D.FromFacing(facing))
        {
        }

        /// <summary>
        /// Checks the id, a finite speed, a facing of Left or Right and an initialized aim; body,
        /// jump and dash are stored without checks here.
        /// </summary>
        public PlayerState(
            EntityId id,
            BodyState body,
            float requestedHorizontalSpeed,
            HorizontalFacing facing,
            PlayerJumpState jump,
            PlayerDashState dash,
            AimState2D aim)
        {
            if (!id.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор игрока должен быть инициализирован.",
                    nameof(id));
            }

            // Negative speeds pass; only NaN and infinities are rejected.
            EnsureFinite(requestedHorizontalSpeed, nameof(requestedHorizontalSpeed));
            EnsureFacing(facing);

            if (!aim.IsInitialized)
            {
                throw new ArgumentException(
                    "Состояние прицеливания должно быть инициализировано.",
                    nameof(aim));
            }

            Id = id;
            Body = body;
            RequestedHorizontalSpeed = requestedHorizontalSpeed;
            Facing = facing;
            Jump = jump;
            Dash = dash;
            Aim = aim;
        }

        public EntityId Id { get; }

        public BodyState Body { get; }

        public float RequestedHorizontalSpeed { get; }

        public HorizontalFacing Facing { get; }

        public PlayerJumpState Jump { get; }

        public PlayerDashState Dash { get; }

        public AimState2D Aim { get; }

        public PlayerState WithBody(BodyState body)
        {
            return new PlayerState(
                Id,
                body,
                RequestedHorizontalSpeed,
                Facing,
                Jump,
                Dash,
                Aim);
        }

        /// <summary>
        /// Speed and facing are replaced together, and the stored aim is kept, so changing facing
        /// here does not derive a new aim the way the shorter constructors do.
        /// </summary>
        public PlayerState WithMovement(
            float requestedHorizontalSpeed,
            HorizontalFacing facing)
        {
            return new PlayerState(
                Id,
                Body,
                requestedHorizontalSpeed,
                facing,
                Jump,
                Dash,
                Aim);
        }

        public PlayerState WithJump(PlayerJumpState jump)
        {
            return new PlayerState(
                Id,
                Body,
                RequestedHorizontalSpeed,
                Facing,
                jump,
                Dash,
                Aim);
        }

        public PlayerState WithDash(PlayerDashState dash)
        {
            return new PlayerState(
                Id,
                Body,
                RequestedHorizontalSpeed,
                Facing,
                Jump,
                dash,
                Aim);
        }

        /// <summary>
        /// Because every With method passes through the full constructor, an uninitialized aim here
        /// throws instead of producing a state.
        /// </summary>
        public PlayerState WithAim(AimState2D aim)
        {
            return new PlayerState(
                Id,
                Body,
                RequestedHorizontalSpeed,
                Facing,
                Jump,
                Dash,
                aim);
        }

        private static void EnsureFinite(
            float value,
            string parameterName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Горизонтальная скорость должна быть конечным числом.");
            }
        }

        private static void EnsureFacing(HorizontalFacing facing)
        {
            // Any facing other than exactly Left or Right, including values cast from other
            // integers, is rejected.
            if (facing != HorizontalFacing.Left
                && facing != HorizontalFacing.Right)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(facing),
                    "Направление взгляда должно быть Left или Right.");
            }
        }
    }
}
