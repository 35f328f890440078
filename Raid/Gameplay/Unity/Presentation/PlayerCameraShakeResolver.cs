/*
 * Defines validated value types for camera-shake settings and requests, and a stateless resolver
 * that turns one frame of player impacts into at most one request. The resolver sums damage above
 * a small epsilon, builds a damage-weighted direction, tracks the largest single hit and ORs the
 * critical and death flags, then derives force from total damage and the settings. Both structs
 * validate in their constructors and throw. Their IsInitialized properties re-check the same
 * rules, so a default instance reports false and TryResolve rejects default settings.
 */
using Raid.Gameplay.Combat;
using Raid.Gameplay.Entities;
using System;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Presentation
{
    /// <summary>
    /// Dependency-free render primitive для camera shake управляемого Player.
    /// Направление нормализуется при создании запроса.
    /// </summary>
    public readonly struct PlayerCameraShakeRequest2D
    {
        /// <summary>
        /// Limit on squared length, equal to a length of 0.001; at or below it the direction cannot
        /// be normalized.
        /// </summary>
        private const float DirectionEpsilonSqr = 0.000001f;

        /// <summary>
        /// False in a default instance, which is how IsInitialized tells it apart from a
        /// constructed one.
        /// </summary>
        private readonly bool _isInitialized;

        /// <summary>
        /// The direction is normalized here, so (3, 4) becomes (0.6, 0.8). Force and applied damage
        /// must be finite and strictly positive, and a near-zero direction throws.
        /// </summary>
        public PlayerCameraShakeRequest2D(
            float directionX,
            float directionY,
            float force,
            float appliedDamage,
            bool hasCriticalImpact,
            bool didDie)
        {
            EnsureFinite(directionX, nameof(directionX));
            EnsureFinite(directionY, nameof(directionY));
            EnsurePositiveFinite(force, nameof(force));
            EnsurePositiveFinite(appliedDamage, nameof(appliedDamage));

            float directionLengthSquared = directionX * directionX
                                         + directionY * directionY;

            if (directionLengthSquared <= DirectionEpsilonSqr)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(directionX),
                    "Направление camera shake не может быть нулевым.");
            }

            float inverseLength = 1.0f
                                  / (float)Math.Sqrt(directionLengthSquared);

            DirectionX = directionX * inverseLength;
            DirectionY = directionY * inverseLength;
            Force = force;
            AppliedDamage = appliedDamage;
            HasCriticalImpact = hasCriticalImpact;
            DidDie = didDie;
            _isInitialized = true;
        }

        public float DirectionX { get; }

        public float DirectionY { get; }

        public float Force { get; }

        public float AppliedDamage { get; }

        public bool HasCriticalImpact { get; }

        public bool DidDie { get; }

        /// <summary>
        /// Alongside the flag it re-checks the stored values, so only a constructed request whose
        /// values passed validation reports true.
        /// </summary>
        public bool IsInitialized =>
               _isInitialized
            && IsFinite(DirectionX)
            && IsFinite(DirectionY)
            && IsPositiveFinite(Force)
            && IsPositiveFinite(AppliedDamage);

        private static void EnsureFinite(float value, string parameterName)
        {
            if (IsFinite(value) == false)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным.");
            }
        }

        private static void EnsurePositiveFinite(
            float value,
            string parameterName)
        {
            if (IsPositiveFinite(value) == false)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и положительным.");
            }
        }

        private static bool IsPositiveFinite(float value)
        {
            return IsFinite(value) && value > 0.0f;
        }

        private static bool IsFinite(float value)
        {
            return float.IsNaN(value) == false
                   && float.IsInfinity(value) == false;
        }
    }

    /// <summary>
    /// Конечные параметры интерпретации входящего урона.
    /// </summary>
    public readonly struct PlayerCameraShakeSettings2D
    {
        /// <summary>
        /// Every value must be finite and above zero, the maximum force may not be below the
        /// minimum, and the vertical multiplier may not exceed 1, so it can only shrink the
        /// vertical part.
        /// </summary>
        public PlayerCameraShakeSettings2D(
            float minimumForce,
            float maximumForce,
            float damageForMaximumForce,
            float criticalForceMultiplier,
            float deathForceMultiplier,
            float verticalDirectionMultiplier)
        {
            EnsurePositiveFinite(minimumForce, nameof(minimumForce));
            EnsurePositiveFinite(maximumForce, nameof(maximumForce));

            if (maximumForce < minimumForce)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maximumForce),
                    maximumForce,
                    "Максимальная сила camera shake не может быть меньше минимальной.");
            }

            EnsurePositiveFinite(
                damageForMaximumForce,
                nameof(damageForMaximumForce));

            EnsurePositiveFinite(
                criticalForceMultiplier,
                nameof(criticalForceMultiplier));

            EnsurePositiveFinite(
                deathForceMultiplier,
                nameof(deathForceMultiplier));

            EnsurePositiveFinite(
                verticalDirectionMultiplier,
                nameof(verticalDirectionMultiplier));

            if (verticalDirectionMultiplier > 1.0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(verticalDirectionMultiplier),
                    verticalDirectionMultiplier,
                    "Вертикальный множитель camera shake не может быть больше 1.");
            }

            MinimumForce = minimumForce;
            MaximumForce = maximumForce;
            DamageForMaximumForce = damageForMaximumForce;
            CriticalForceMultiplier = criticalForceMultiplier;
            DeathForceMultiplier = deathForceMultiplier;
            VerticalDirectionMultiplier = verticalDirectionMultiplier;
        }

        public float MinimumForce { get; }

        public float MaximumForce { get; }

        public float DamageForMaximumForce { get; }

        public float CriticalForceMultiplier { get; }

        public float DeathForceMultiplier { get; }

        public float VerticalDirectionMultiplier { get; }

        /// <summary>
        /// Recomputes the constructor rules instead of storing a flag; a default instance holds
        /// zeros and therefore reports false.
        /// </summary>
        public bool IsInitialized =>
               IsPositiveFinite(MinimumForce)
            && IsPositiveFinite(MaximumForce)
            && MaximumForce >= MinimumForce
            && IsPositiveFinite(DamageForMaximumForce)
            && IsPositiveFinite(CriticalForceMultiplier)
            && IsPositiveFinite(DeathForceMultiplier)
            && IsPositiveFinite(VerticalDirectionMultiplier)
            && VerticalDirectionMultiplier <= 1.0f;

        private static void EnsurePositiveFinite(
            float value,
            string parameterName)
        {
            if (IsPositiveFinite(value) == false)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и положительным.");
            }
        }

        private static bool IsPositiveFinite(float value)
        {
            return float.IsNaN(value) == false
                   && float.IsInfinity(value) == false
                   && value > 0.0f;
        }
    }

    /// <summary>
    /// Severity формируется из фактически нанесённого Player урона в текущем
    /// frame; попадания без урона камеру не запускают. Направление — сумма
    /// направлений, взвешенных уроном; если она почти нулевая, берётся
    /// направление самого значимого source.
    /// </summary>
    public static class PlayerCameraShakeResolver
    {
        /// <summary>
        /// Hits at or below this are ignored completely: they add nothing to the total, the
        /// direction or the dominant hit, and their critical and death flags are dropped too.
        /// </summary>
        private const float DamageEpsilon = 0.0001f;
        private const float DirectionEpsilonSqr = 0.000001f;

        /// <summary>
        /// Throws if the frame, owner id or settings are uninitialized, if any impact targets
        /// another entity, or if any applied damage is negative or non-finite. Returns false with a
        /// default request when total damage is at most DamageEpsilon.
        /// </summary>
        public static bool TryResolve(
            CreatureImpactFrame impactFrame,
            EntityId ownerEntityId,
            PlayerCameraShakeSettings2D settings,
            out PlayerCameraShakeRequest2D request)
        {
            if (impactFrame.IsInitialized == false)
            {
                throw new ArgumentException(
                    "Impact frame должен быть инициализирован.",
                    nameof(impactFrame));
            }

            if (ownerEntityId.IsInitialized == false)
            {
                throw new ArgumentException(
                    "Идентификатор Player должен быть инициализирован.",
                    nameof(ownerEntityId));
            }

            if (settings.IsInitialized == false)
            {
                throw new ArgumentException(
                    "Настройки camera shake должны быть инициализированы.",
                    nameof(settings));
            }

            float totalDamage = 0.0f;
            float weightedX = 0.0f;
            float weightedY = 0.0f;
            float dominantDamage = 0.0f;
            CreatureHitDirection2D dominantDirection = default;
            bool hasCriticalImpact = false;
            bool didDie = false;

            for (int index = 0; index < impactFrame.Count; index++)
            {
                CreatureImpactEvent impact = impactFrame.GetAt(index);

                // Every impact in the frame must target the owner; one foreign impact aborts the
                // whole resolve.
                if (impact.TargetEntityId != ownerEntityId)
                {
                    throw new InvalidOperationException(
                        "Camera shake получил impact другой сущности.");
                }

                float appliedDamage = impact.AppliedDamage;

                if (IsFinite(appliedDamage) == false || appliedDamage < 0.0f)
                {
                    throw new InvalidOperationException(
                        "Applied damage camera shake должен быть конечным и неотрицательным.");
                }

                if (appliedDamage <= DamageEpsilon)
                {
                    continue;
                }

                totalDamage += appliedDamage;

                weightedX += impact.HitDirection.X * appliedDamage;
                weightedY += impact.HitDirection.Y * appliedDamage;

                // The strict comparison keeps the earliest of equally large hits as the dominant
                // one.
                if (appliedDamage > dominantDamage)
                {
                    dominantDamage = appliedDamage;
                    dominantDirection = impact.HitDirection;
                }

                hasCriticalImpact |= impact.IsCritical;
                didDie |= impact.DidDie;
            }

            if (totalDamage <= DamageEpsilon)
            {
                request = default;
                return false;
            }

            float directionX = weightedX;
            float directionY = weightedY;

            // Нейтрализующие source-и не должны создавать исчезающе малый
            // shake; dominant direction сохраняет читаемость.
            if (directionX * directionX + directionY * directionY
                <= DirectionEpsilonSqr)
            {
                // Example: 10 damage from (1, 0) and 10 from (−1, 0) sum to zero, so the first
                // hit's direction (1, 0) is used.
                directionX = dominantDirection.X;
                directionY = dominantDirection.Y;
            }

            // Example with multiplier 0.65: (0.6, 0.8) becomes (0.6, 0.52), which the request
            // normalizes to about (0.756, 0.655).
            directionY *= settings.VerticalDirectionMultiplier;

            // Example with minimum 0.18, maximum 0.55 and 40 damage for full force: 30 damage
            // gives severity 0.75 and force 0.18 + 0.37 × 0.75 = 0.4575; 60 damage clamps to 1 and
            // gives 0.55.
            float severity = Mathf.Clamp01(
                totalDamage / settings.DamageForMaximumForce);

            float force = Mathf.Lerp(
                settings.MinimumForce,
                settings.MaximumForce,
                severity);

            // The two multipliers compound, so one frame with both a critical hit and a death gets
            // both.
            if (hasCriticalImpact)
            {
                force *= settings.CriticalForceMultiplier;
            }

            if (didDie)
            {
                force *= settings.DeathForceMultiplier;
            }

            // The constructor normalizes the direction and throws if it is still near zero after
            // the dominant-direction fallback.
            request = new PlayerCameraShakeRequest2D(
                directionX,
                directionY,
                force,
                totalDamage,
                hasCriticalImpact,
                didDie);

            return true;
        }

        private static bool IsFinite(float value)
        {
            return float.IsNaN(value) == false
                   && float.IsInfinity(value) == false;
        }
    }
}
