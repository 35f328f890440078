/*
 * Draws the Summoner's current aggro radius as a closed circle on a LineRenderer, shown only while
 * the creature is Alive. PrepareForUse must run before ApplyFrame, which throws otherwise; it
 * checks that the renderer sits under the owner, records the renderer's authored colors and leaves
 * the ring hidden. Each ApplyFrame rebuilds the circle's world-space points only when the owner's
 * bounds center or the radius has moved by more than a small tolerance. It then rescales the
 * authored alpha by the idle or engaged multiplier. Hide empties the point list, forcing the next
 * visible frame to rebuild, and ResetForReuse restores the authored colors and requires a fresh
 * PrepareForUse.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Enemies.Summoner;
using Raid.Gameplay.Unity.Runtime;
using UnityEngine;

namespace Raid.Gameplay.Unity.Enemies.Summoner
{
    /// <summary>
    /// Draws a data-driven equatorial ring around the current enemy aggro radius.
    /// Geometry is updated only when center or radius changes; alpha is adjusted separately.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EnemySummonerAggroPresentation2D : MonoBehaviour
    {
        /// <summary>
        /// The inspector Range attribute uses these bounds, and ValidateConfiguration checks them
        /// again because serialized data can hold values outside the slider.
        /// </summary>
        private const int MinimumPointCount = 16;
        private const int MaximumPointCount = 128;
        private const int DefaultPointCount = 64;
        /// <summary>
        /// Tolerance for center and radius changes, in world units. For example, a radius going
        /// from 3.0 to 3.00005 differs by 0.00005, so the old points are kept.
        /// </summary>
        private const float GeometryEpsilon = 0.0001f;

        [SerializeField]
        private LineRenderer _lineRenderer;

        [SerializeField, Range(MinimumPointCount, MaximumPointCount)]
        private int _pointCount = DefaultPointCount;

        [SerializeField, Range(0.0f, 1.0f)]
        private float _idleAlphaMultiplier = 0.4f;

        [SerializeField, Range(0.0f, 1.0f)]
        private float _engagedAlphaMultiplier = 1.0f;

        private EnemyRuntime _ownerRuntime;
        /// <summary>
        /// Reused point buffer whose length is kept equal to _pointCount by EnsurePositionBuffer.
        /// </summary>
        private Vector3[] _positions;
        /// <summary>
        /// The first captured authored colors survive ResetForReuse because _hasAuthoredColors is
        /// never cleared. Alpha scaling always starts from these values, not from the renderer's
        /// current colors.
        /// </summary>
        private Color _authoredStartColor;
        private Color _authoredEndColor;
        /// <summary>
        /// Last built center and radius; they are only compared while _hasGeometry is true.
        /// </summary>
        private float _lastRadius;
        private float _lastCenterX;
        private float _lastCenterY;
        private bool _hasAuthoredColors;
        private bool _hasGeometry;
        private bool _isPrepared;

        /// <summary>
        /// Throws on a null owner, a missing renderer, a renderer outside the owner's hierarchy
        /// (the owner's own transform is accepted), a point count out of range, or an alpha
        /// multiplier outside 0..1.
        /// </summary>
        public void ValidateConfiguration(EnemyRuntime ownerRuntime)
        {
            if (ownerRuntime == null)
                throw new ArgumentNullException(nameof(ownerRuntime));

            if (_lineRenderer == null)
                throw new InvalidOperationException("Summoner Aggro Presentation требует LineRenderer.");

            Transform presentationRoot = _lineRenderer.transform;
            if (presentationRoot != ownerRuntime.transform &&
                !presentationRoot.IsChildOf(ownerRuntime.transform))
            {
                throw new InvalidOperationException(
                    "Aggro LineRenderer должен находиться в иерархии Summoner.");
            }

            if (_pointCount < MinimumPointCount || _pointCount > MaximumPointCount)
            {
                throw new InvalidOperationException(
                    "Количество точек aggro-ring находится вне допустимого диапазона.");
            }

            EnsureAlpha(_idleAlphaMultiplier, nameof(_idleAlphaMultiplier));
            EnsureAlpha(_engagedAlphaMultiplier, nameof(_engagedAlphaMultiplier));
        }

        /// <summary>
        /// Validates first, so a bad configuration throws before any state changes; the owner is
        /// stored only after the buffer exists.
        /// </summary>
        public void PrepareForUse(EnemyRuntime ownerRuntime)
        {
            ValidateConfiguration(ownerRuntime);

            // Capturing only once stops a repeated PrepareForUse after ApplyAlpha from recording
            // already-scaled alpha as the authored value.
            if (!_hasAuthoredColors)
            {
                _authoredStartColor = _lineRenderer.startColor;
                _authoredEndColor = _lineRenderer.endColor;
                _hasAuthoredColors = true;
            }

            EnsurePositionBuffer();
            _ownerRuntime = ownerRuntime;

            // World-space points keep the ring geometrically circular even when the
            // Summoner is mirrored through localScale.x.
            _lineRenderer.useWorldSpace = true;
            // Loop joins the last point back to the first, so _pointCount points close the ring
            // without repeating the start point.
            _lineRenderer.loop = true;
            _hasGeometry = false;
            _isPrepared = true;
            // The ring stays disabled with no points until the first Alive frame arrives.
            Hide();
        }

        public void ApplyFrame(
            EnemySummonerFrame frame,
            CreatureLifecyclePhase lifecyclePhase)
        {
            if (!frame.IsInitialized)
                throw new ArgumentException("Summoner frame должен быть инициализирован.", nameof(frame));

            EnsurePrepared();

            // Any phase other than Alive hides the ring, including DeadResolving.
            if (lifecyclePhase != CreatureLifecyclePhase.Alive)
            {
                Hide();
                return;
            }

            // The center comes from the owner's bounds observation rather than the renderer
            // transform, so the ring follows the body's bounds.
            WorldPosition2D center = _ownerRuntime.CaptureBoundsObservation().Center;
            if (RequiresGeometryUpdate(center, frame.CurrentAggroRadius))
                ApplyGeometry(center, frame.CurrentAggroRadius);

            // Alpha is rewritten on every Alive frame, while geometry is rebuilt only on change.
            ApplyAlpha(frame.IsEngaged
                ? _engagedAlphaMultiplier
                : _idleAlphaMultiplier);

            // Enabling comes last, so a ring shown again after Hide already has rebuilt points.
            _lineRenderer.enabled = true;
        }

        public void Hide()
        {
            if (_lineRenderer == null)
                return;

            _lineRenderer.enabled = false;
            // Clearing the points means a later ApplyFrame must rebuild geometry, so _hasGeometry
            // is reset here.
            _lineRenderer.positionCount = 0;
            _hasGeometry = false;
        }

        /// <summary>
        /// After this call, ApplyFrame throws until PrepareForUse runs again.
        /// </summary>
        public void ResetForReuse()
        {
            Hide();

            if (_lineRenderer != null && _hasAuthoredColors)
            {
                _lineRenderer.startColor = _authoredStartColor;
                _lineRenderer.endColor = _authoredEndColor;
            }

            _ownerRuntime = null;
            _lastRadius = 0.0f;
            _lastCenterX = 0.0f;
            _lastCenterY = 0.0f;
            _hasGeometry = false;
            _isPrepared = false;
        }

        /// <summary>
        /// Places _pointCount points evenly on the circle. With 64 points, index 16 gives angle
        /// 16/64·2π = π/2, so the point is (center.X, center.Y + radius). Every point takes the
        /// renderer's current z.
        /// </summary>
        private void ApplyGeometry(WorldPosition2D center, float radius)
        {
            EnsurePositionBuffer();
            float z = _lineRenderer.transform.position.z;

            for (int pointIndex = 0; pointIndex < _pointCount; pointIndex++)
            {
                // The float cast keeps the division fractional; integer division would give angle
                // 0 for every index below _pointCount.
                float angle = pointIndex / (float)_pointCount * Mathf.PI * 2.0f;
                _positions[pointIndex] = new Vector3(
                    center.X + Mathf.Cos(angle) * radius,
                    center.Y + Mathf.Sin(angle) * radius,
                    z);
            }

            _lineRenderer.positionCount = _pointCount;
            _lineRenderer.SetPositions(_positions);

            _lastCenterX = center.X;
            _lastCenterY = center.Y;
            _lastRadius = radius;
            _hasGeometry = true;
        }

        /// <summary>
        /// The first call after PrepareForUse or Hide always rebuilds, because _hasGeometry is
        /// false.
        /// </summary>
        private bool RequiresGeometryUpdate(WorldPosition2D center, float radius)
        {
            if (!_hasGeometry)
                return true;

            return Mathf.Abs(center.X - _lastCenterX) > GeometryEpsilon ||
                   Mathf.Abs(center.Y - _lastCenterY) > GeometryEpsilon ||
                   Mathf.Abs(radius - _lastRadius) > GeometryEpsilon;
        }

        /// <summary>
        /// Only alpha is scaled, and only from the authored colors, so multipliers never compound.
        /// Authored alpha 0.8 becomes 0.32 when idle (0.4) and returns to 0.8 when engaged (1.0).
        /// </summary>
        private void ApplyAlpha(float multiplier)
        {
            Color start = _authoredStartColor;
            start.a *= multiplier;
            Color end = _authoredEndColor;
            end.a *= multiplier;

            _lineRenderer.startColor = start;
            _lineRenderer.endColor = end;
        }

        /// <summary>
        /// Reallocates only when the point count no longer matches the buffer length.
        /// </summary>
        private void EnsurePositionBuffer()
        {
            if (_positions != null && _positions.Length == _pointCount)
                return;

            _positions = new Vector3[_pointCount];
        }

        /// <summary>
        /// Also fails after ResetForReuse, which clears both the prepared flag and the owner.
        /// </summary>
        private void EnsurePrepared()
        {
            if (!_isPrepared || _ownerRuntime == null)
            {
                throw new InvalidOperationException(
                    "Summoner Aggro Presentation не подготовлен к использованию.");
            }
        }

        private static void EnsureAlpha(float value, string parameterName)
        {
            // NaN is tested explicitly because comparisons with NaN are false, so the range tests
            // alone would let it through.
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0.0f || value > 1.0f)
            {
                throw new InvalidOperationException(
                    $"{parameterName} должен находиться в диапазоне 0..1.");
            }
        }
    }
}
