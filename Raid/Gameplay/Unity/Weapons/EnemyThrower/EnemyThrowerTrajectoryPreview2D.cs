/*
 * Draws the thrower's planned ballistic arc with a LineRenderer while the weapon is preparing a
 * shot. PrepareForUse validates the settings, captures the renderer's authored colors once,
 * switches the renderer to world space and hides it. ApplyFrame then samples the solution from the
 * frame's trajectory observation at evenly spaced times and fades the line in with the phase
 * progress. Hide and ResetForReuse switch the line off, and after ResetForReuse ApplyFrame throws
 * until PrepareForUse runs again.
 */
using System;
using Raid.Gameplay.Enemies.Thrower;
using Raid.Gameplay.Projectiles;
using Raid.Gameplay.Weapons.EnemyThrower;
using UnityEngine;

namespace Raid.Gameplay.Unity.Weapons.EnemyThrower
{
    /// <summary>
    /// Визуальное представление траектории высокой дуги thrower-а.
    ///
    /// Класс не выполняет AI, не создаёт Projectile Entity, не регистрирует
    /// коллайдеры и не выводит траекторию из PhaseProgress01. Он принимает уже
    /// фиксированное EnemyThrowerWeaponFrame после успешного backend-расчёта и только
    /// рисует присланный ProjectileBallisticSolution2D.
    ///
    /// Ownership
    /// Enemies / Types / Thrower
    /// ├── EnemyThrowerWeaponRuntime2D
    /// └── EnemyThrowerTrajectoryPreview2D
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EnemyThrowerTrajectoryPreview2D : MonoBehaviour
    {
        /// <summary>
        /// At least two points are required so the sample loop divides by a segment count of at
        /// least one.
        /// </summary>
        private const int MinimumPointCount = 2;
        private const int MaximumPointCount = 64;
        private const int DefaultPointCount = 32;
        private const float DefaultMaximumAlpha = 1f;

        [SerializeField]
        private LineRenderer _lineRenderer;

        [SerializeField]
        [Range(MinimumPointCount, MaximumPointCount)]
        private int _pointCount = DefaultPointCount;

        [SerializeField]
        [Range(0f, 1f)]
        private float _maximumAlpha = DefaultMaximumAlpha;

        /// <summary>
        /// Reused sample buffer, reallocated only when its length differs from _pointCount.
        /// </summary>
        private Vector3[] _positions;
        /// <summary>
        /// Renderer colors read on the first PrepareForUse. Alpha is always scaled from these
        /// rather than from the current colors, so repeated frames do not compound the fade.
        /// </summary>
        private Color _authoredStartColor;
        private Color _authoredEndColor;

        private bool _hasAuthoredColors;
        private bool _isPrepared;

        public void ValidateConfiguration()
        {
            if (_lineRenderer == null)
            {
                throw new InvalidOperationException(
                    "Trajectory Preview требует LineRenderer.");
            }

            if (_pointCount < MinimumPointCount
                || _pointCount > MaximumPointCount)
            {
                throw new InvalidOperationException(
                    "Количество точек trajectory preview " +
                    "должно находиться в допустимом диапазоне.");
            }

            // NaN fails both range comparisons, so without the finiteness check a NaN alpha would
            // pass.
            if (!IsFinite(_maximumAlpha)
                || _maximumAlpha < 0f
                || _maximumAlpha > 1f)
            {
                throw new InvalidOperationException(
                    "Максимальная прозрачность trajectory preview " +
                    "должна находиться в диапазоне 0..1.");
            }
        }

        public void PrepareForUse()
        {
            ValidateConfiguration();

            // Captured only once, even across ResetForReuse and later PrepareForUse calls, because
            // by then the renderer colors already hold a scaled alpha.
            if (!_hasAuthoredColors)
            {
                _authoredStartColor = _lineRenderer.startColor;
                _authoredEndColor = _lineRenderer.endColor;
                _hasAuthoredColors = true;
            }

            EnsurePositionBuffer();

            // Sampled points are world positions, so the renderer must not treat them as local to
            // its transform.
            _lineRenderer.useWorldSpace = true;
            _lineRenderer.loop = false;

            _isPrepared = true;

            Hide();
        }

        /// <summary>
        /// Hides the line unless the frame is preparing and carries a trajectory observation;
        /// otherwise it samples _pointCount points from the origin along the solution. Example with
        /// 32 points: segmentCount is 31, index 0 gives time 0 (the origin), and index 31 gives the
        /// full FlightTime, the end of the arc.
        /// </summary>
        public void ApplyFrame(
            EnemyThrowerWeaponFrame frame)
        {
            if (!frame.IsInitialized)
            {
                throw new ArgumentException(
                    "Thrower weapon frame " +
                    "должен быть инициализирован.",
                    nameof(frame));
            }

            EnsurePrepared();

            if (!frame.IsPreparing
                || !frame.HasTrajectoryObservation)
            {
                Hide();

                return;
            }

            EnemyThrowerTrajectoryObservation observation =
                frame.TrajectoryObservation;

            var origin =
                observation.TargetingObservation
                    .OriginPoint;

            ProjectileBallisticSolution2D solution =
                observation.BallisticSolution;

            EnsurePositionBuffer();

            int segmentCount =
                _pointCount - 1;

            // All points keep the renderer's own depth so the line stays in its plane of the
            // scene.
            float worldZ =
                _lineRenderer.transform.position.z;

            for (
                int index = 0;
                index < _pointCount;
                index++)
            {
                float normalizedPosition =
                    (float)index /
                    (float)segmentCount;

                float time =
                    solution.FlightTime
                    * normalizedPosition;

                var point =
                    ProjectileBallistics2D.EvaluatePosition(
                        origin,
                        solution.InitialVelocity,
                        solution.Gravity,
                        time);

                _positions[index] =
                    new Vector3(
                        point.X,
                        point.Y,
                        worldZ);
            }

            _lineRenderer.positionCount =
                _pointCount;

            _lineRenderer.SetPositions(
                _positions);

            // Example: a progress of 0.5, a maximum alpha of 0.8 and an authored start alpha of 1
            // give a start alpha of 0.4. Progress outside 0..1 is clamped first.
            float alpha =
                Mathf.Clamp01(
                    frame.PhaseProgress01)
                * _maximumAlpha;

            ApplyAlpha(alpha);

            _lineRenderer.enabled = true;
        }

        /// <summary>
        /// Safe to call before configuration; clearing positionCount drops the previous arc.
        /// </summary>
        public void Hide()
        {
            if (_lineRenderer == null)
            {
                return;
            }

            _lineRenderer.enabled = false;
            _lineRenderer.positionCount = 0;
        }

        public void ResetForReuse()
        {
            Hide();

            _isPrepared = false;
        }

        private void EnsurePrepared()
        {
            if (!_isPrepared)
            {
                throw new InvalidOperationException(
                    "Trajectory Preview " +
                    "не подготовлен для использования.");
            }
        }

        /// <summary>
        /// Also covers a _pointCount changed in the inspector after preparation.
        /// </summary>
        private void EnsurePositionBuffer()
        {
            if (_positions != null
                && _positions.Length == _pointCount)
            {
                return;
            }

            _positions = new Vector3[_pointCount];
        }

        private void ApplyAlpha(float alpha)
        {
            Color start =
                _authoredStartColor;

            start.a *= alpha;

            Color end =
                _authoredEndColor;

            end.a *= alpha;

            _lineRenderer.startColor = start;
            _lineRenderer.endColor = end;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value)
                && !float.IsInfinity(value);
        }
    }
}
