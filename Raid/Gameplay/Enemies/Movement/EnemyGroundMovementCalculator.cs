/*
 * Turns a normalized horizontal request from enemy AI into a MotionIntent for the body. It
 * validates every input first, then zeroes the request when a wall or missing ground support lies
 * in that direction. The surviving request is scaled by maximum speed, weapon, stat and backpedal
 * multipliers. Ground or air acceleration versus deceleration is chosen by comparing the current
 * horizontal velocity with that target. No state is kept between calls, and a blocked request also
 * gets a velocity override that zeroes X while keeping Y.
 */
using System;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Motion;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Space;

namespace Raid.Gameplay.Enemies.Movement
{
    /// <summary>
    /// Преобразует интенцию врага в горизонтальную телесную интенцию движения.
    /// </summary>
    public static class EnemyGroundMovementCalculator
    {
        /// <summary>
        /// Создаёт движение, блокируя шаг в стену или за край опоры.
        /// </summary>
        public static MotionIntent Calculate(
            EnemyState state,
            CreatureMovementDefinition definition,
            float moveX,
            HorizontalFacing facing,
            GroundSupportObservation groundSupport,
            float weaponMovementMultiplier = 1f,
            float movementSpeedMultiplier = 1f)
        {
            // All validation runs before any body state is read, so a bad definition or
            // observation throws before any result is computed.
            if (!definition.IsInitialized)
            {
                throw new ArgumentException(
                    "Movement definition должен быть инициализирован.",
                    nameof(definition));
            }

            if (!groundSupport.IsInitialized)
            {
                throw new ArgumentException(
                    "Наблюдение опоры должно быть инициализировано.",
                    nameof(groundSupport));
            }

            // Out-of-range input throws rather than being clamped: 1.2 or NaN is rejected, while
            // -1 and 1 are accepted.
            if (!IsNormalizedFinite(moveX))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(moveX),
                    moveX,
                    "Горизонтальное управление должно быть конечным и находиться в диапазоне от -1 до 1.");
            }

            EnsureFacing(facing);
            // The weapon multiplier is limited to 0..1, but the stat multiplier on the next line
            // only has to be finite and non-negative, so stats may raise speed above the maximum.
            EnsureUnitInterval(weaponMovementMultiplier, nameof(weaponMovementMultiplier));
            EnsureNonNegativeFinite(movementSpeedMultiplier, nameof(movementSpeedMultiplier));

            // The result is either moveX unchanged or exactly 0.
            var safeMoveX = ResolveSafeMoveX(
                state,
                moveX,
                groundSupport);

            // True only when a nonzero request was zeroed by a wall or an edge; an idle request
            // (moveX 0) never counts as blocked and gets no override.
            var blockedByGround = moveX != 0f && safeMoveX == 0f;
            var movementMultiplier = ResolveMovementMultiplier(
                definition,
                safeMoveX,
                facing,
                weaponMovementMultiplier,
                movementSpeedMultiplier);
            // Example: maximum 6, safeMoveX -0.5 while facing Right, BackpedalMovementMultiplier
            // 0.5, weapon 0.8 and stat 1 give a multiplier of 0.4 and a target of 6 * -0.5 * 0.4 =
            // -1.2.
            var targetHorizontalSpeed =
                definition.MaximumHorizontalSpeed * safeMoveX * movementMultiplier;

            // The grounded flag picks the ground or air parameter pair, and the current X velocity
            // against the target picks acceleration or deceleration.
            var rate = ResolveHorizontalRate(
                definition,
                state.Body.LinearVelocity2D.X,
                targetHorizontalSpeed,
                state.Body.Contacts.IsGrounded);

            var motionIntent = new MotionIntent(
                state.Id,
                targetHorizontalSpeed,
                rate,
                false,
                0f,
                facing);

            if (!blockedByGround)
            {
                return motionIntent;
            }

            // When blocked, X velocity is forced to zero and vertical velocity is carried over, so
            // falling or jumping is not affected.
            return motionIntent
                .WithVelocityOverride(
                    new LinearVelocity2D(
                        0f,
                        state.Body.LinearVelocity2D.Y),
                    false);
        }

        /// <summary>
        /// Returns the horizontal movement multiplier: weapon and movement-speed multipliers
        /// combined with the backpedal penalty.
        /// </summary>
        private static float ResolveMovementMultiplier(
            CreatureMovementDefinition definition,
            float moveX,
            HorizontalFacing facing,
            float weaponMovementMultiplier,
            float movementSpeedMultiplier)
        {
            // This takes safeMoveX, so a blocked request (0) never counts as backpedaling.
            float backpedalMultiplier = IsBackpedaling(moveX, facing)
                ? definition.BackpedalMovementMultiplier
                : 1f;

            // Any zero factor makes the target speed zero, which ShouldDecelerate then treats as
            // braking.
            return weaponMovementMultiplier * movementSpeedMultiplier * backpedalMultiplier;
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            // NaN is tested explicitly because every comparison with NaN is false and would let it
            // through the value < 0f check.
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Множитель движения должен быть конечным и неотрицательным.");
            }
        }

        private static bool IsBackpedaling(float moveX, HorizontalFacing facing)
        {
            // Moving left while facing right is backpedaling; moveX of 0 is never backpedaling.
            if (moveX < 0f)
            {
                return facing == HorizontalFacing.Right;
            }

            return moveX > 0f && facing == HorizontalFacing.Left;
        }

        /// <summary>
        /// Обнуляет горизонтальное управление в сторону стены или края опоры.
        /// </summary>
        private static float ResolveSafeMoveX(
            EnemyState state,
            float moveX,
            GroundSupportObservation groundSupport)
        {
            // Only the side being moved toward is checked: a wall or edge on the right does not
            // block a leftward request.
            if (moveX < 0f)
            {
                if (state.Body.Contacts.TouchesWallLeft)
                {
                    return 0f;
                }

                if (!groundSupport.HasSupportLeft)
                {
                    return 0f;
                }
            }

            if (moveX > 0f)
            {
                if (state.Body.Contacts.TouchesWallRight)
                {
                    return 0f;
                }

                if (!groundSupport.HasSupportRight)
                {
                    return 0f;
                }
            }

            return moveX;
        }

        /// <summary>
        /// Выбирает ускорение либо торможение параметрами нужной среды.
        /// </summary>
        private static float ResolveHorizontalRate(
            CreatureMovementDefinition definition,
            float currentHorizontalSpeed,
            float targetHorizontalSpeed,
            bool isGrounded)
        {
            var shouldDecelerate = ShouldDecelerate(
                currentHorizontalSpeed,
                targetHorizontalSpeed);

            if (isGrounded)
            {
                return shouldDecelerate
                    ? definition.GroundDeceleration
                    : definition.GroundAcceleration;
            }

            return shouldDecelerate
                ? definition.AirDeceleration
                : definition.AirAcceleration;
        }

        /// <summary>
        /// Определяет инерцию разворота или желание убавить скорость.
        /// </summary>
        private static bool ShouldDecelerate(
            float currentHorizontalSpeed,
            float targetHorizontalSpeed)
        {
            // A zero target always means braking, even from rest.
            if (targetHorizontalSpeed == 0f)
            {
                return true;
            }

            // Starting from rest toward a nonzero target always accelerates.
            if (currentHorizontalSpeed == 0f)
            {
                return false;
            }

            // Example: current 3 and target -2 reverse direction, so brake; current 3 and target 2
            // brake because 3 > 2; current 1 and target 2 accelerate.
            var isDirectionReversed =
                (currentHorizontalSpeed < 0f && targetHorizontalSpeed > 0f)
                || (currentHorizontalSpeed > 0f && targetHorizontalSpeed < 0f);

            return isDirectionReversed
                || Math.Abs(currentHorizontalSpeed)
                    > Math.Abs(targetHorizontalSpeed);
        }

        /// <summary>
        /// Проверяет нормализованную AI-интенцию движения.
        /// </summary>
        private static bool IsNormalizedFinite(float value)
        {
            // Both bounds are inclusive.
            return !float.IsNaN(value)
                && !float.IsInfinity(value)
                && value >= -1f
                && value <= 1f;
        }

        /// <summary>
        /// Проверяет единичный множитель движения.
        ///
        /// <para>Отрицательные или превышающие 1 множители недопустимы; обрезание (clamp) скрыло бы ошибки данных оружия.</para>
        /// </summary>
        private static void EnsureUnitInterval(float value, string parameterName)
        {
            // Zero is allowed, so a weapon multiplier of 0 stops horizontal movement entirely.
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f || value > 1f)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Множитель движения должен быть в диапазоне от 0 до 1.");
            }
        }

        /// <summary>
        /// Проверяет допустимость горизонтального направления.
        /// </summary>
        private static void EnsureFacing(HorizontalFacing facing)
        {
            // Any value other than Left or Right is rejected, including default or cast integers
            // outside those two members.
            if (facing != HorizontalFacing.Left && facing != HorizontalFacing.Right)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(facing),
                    facing,
                    "Направление взгляда должно быть Left или Right.");
            }
        }
    }
}
