/*
 * Owns a blood crystal runtime service and feeds it scene simulation frames. Initialize checks the
 * serialized bindings and the scene placement, then builds the service from the runtime root, the
 * bindings and an input sink. Until then, ApplySimulationFrame, TickPresentations and TryGetActive
 * throw. Each frame is applied as pickup resolutions, then despawns, then spawns, with active
 * runtimes validated before and after, and frame step ids must strictly increase. Dispose, also
 * called from OnDestroy, releases the service and resets step tracking so Initialize can run
 * again.
 */
using System;
using Raid.Core.Space;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Simulation;
using Raid.Gameplay.Unity.Input;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Gameplay.Unity.BloodCrystals
{
    [DisallowMultipleComponent]
    public sealed class BloodCrystalPoolRuntime2D : MonoBehaviour, IDisposable
    {
        [SerializeField]
        private BloodCrystalRuntimeBinding[] _bindings = Array.Empty<BloodCrystalRuntimeBinding>();

        [SerializeField]
        private Transform _runtimeRoot;

        private BloodCrystalRuntimeService? _service;
        private SimulationStepId _lastAppliedSimulationStep;
        /// <summary>
        /// Separates "no frame applied yet" from a recorded default step, so the first frame is
        /// accepted whatever its step id.
        /// </summary>
        private bool _hasAppliedSimulationStep;
        private bool _isInitialized;

        public bool IsInitialized => _isInitialized;
        /// <summary>
        /// These counts read zero before Initialize and after Dispose, because the service is null
        /// then.
        /// </summary>
        public int ActiveCount => _service?.ActiveCount ?? 0;
        public int AvailableCount => _service?.AvailableCount ?? 0;
        public int OwnedCount => _service?.OwnedCount ?? 0;
        /// <summary>
        /// Falls back to this component's own transform when no root is assigned; Unity's
        /// overloaded null check also treats a destroyed root as missing.
        /// </summary>
        public Transform RuntimeRoot => _runtimeRoot != null ? _runtimeRoot : transform;

        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (!expectedScene.IsValid())
                throw new ArgumentException("Ожидаемая Unity-сцена должна быть валидной.", nameof(expectedScene));

            if (gameObject.scene != expectedScene)
                throw new InvalidOperationException("Blood crystal pool должен находиться в ожидаемой сцене.");

            if (RuntimeRoot.gameObject.scene != expectedScene)
                throw new InvalidOperationException("Blood crystal runtime root должен находиться в той же Unity-сцене.");

            if (_bindings == null || _bindings.Length == 0)
                throw new InvalidOperationException("Blood crystal pool не содержит runtime bindings.");

            // Catches duplicate type ids: for two bindings sharing an id, Add returns false on the
            // second and the check throws.
            var types = new System.Collections.Generic.HashSet<Gameplay.BloodCrystals.BloodCrystalTypeId>();

            for (var index = 0; index < _bindings.Length; index++)
            {
                var binding = _bindings[index];

                if (binding == null)
                    throw new InvalidOperationException("Blood crystal pool содержит пустой runtime binding.");

                // The binding's own check runs before the duplicate check, so a malformed binding
                // fails first even if its id repeats.
                binding.ValidateConfiguration();

                if (!types.Add(binding.TypeId))
                    throw new InvalidOperationException($"Blood crystal pool содержит повторный Type Id '{binding.TypeId}'.");
            }
        }

        public void Initialize(IGameplayRuntimeInputSink runtimeInputs)
        {
            if (_isInitialized)
                throw new InvalidOperationException("Blood crystal pool уже инициализирован.");

            if (runtimeInputs == null)
                throw new ArgumentNullException(nameof(runtimeInputs));

            // Checks against the pool's own scene, so the pool-scene test passes here and what can
            // fail is the root's scene and the bindings.
            ValidateConfiguration(gameObject.scene);

            _service = new BloodCrystalRuntimeService(
                RuntimeRoot,
                _bindings,
                runtimeInputs);

            _lastAppliedSimulationStep = default;
            _hasAppliedSimulationStep = false;
            _isInitialized = true;
        }

        public void ApplySimulationFrame(in SceneWorldSimulationFrame frame)
        {
            EnsureInitialized();

            if (!frame.IsInitialized)
                throw new ArgumentException("Scene simulation frame должен быть инициализирован.", nameof(frame));

            // The step check runs before any service call, so a rejected frame changes nothing.
            // The step is recorded before the frame is applied, so if a later apply throws,
            // resending that frame is rejected as stale.
            BeginSimulationStepApplication(frame.SimulationStepId);
            _service!.ValidateActiveRuntimes();

            // Pickups are applied before despawns, and both before spawns.
            for (var index = 0; index < frame.BloodCrystalPickupResolutionCount; index++)
            {
                var resolution = frame.GetBloodCrystalPickupResolutionAt(index);
                _service.ApplyPickupResolution(in resolution);
            }

            for (var index = 0; index < frame.BloodCrystalDespawnCount; index++)
            {
                var request = frame.GetBloodCrystalDespawnAt(index);
                _service.ApplyDespawn(in request);
            }

            for (var index = 0; index < frame.BloodCrystalSpawnCount; index++)
            {
                var request = frame.GetBloodCrystalSpawnAt(index);
                _service.ApplySpawn(in request);
            }

            // Validates again after all three passes, so a frame that leaves active runtimes
            // inconsistent fails here.
            _service.ValidateActiveRuntimes();
        }

        public int TickPresentations(
            float deltaTime,
            Camera camera,
            bool hasHudTarget,
            ScreenPoint hudTargetCenter)
        {
            EnsureInitialized();
            // Passes the arguments through and returns the service's count unchanged.
            return _service!.TickPresentations(
                deltaTime,
                camera,
                hasHudTarget,
                hudTargetCenter);
        }

        public bool TryGetActive(
            Gameplay.BloodCrystals.BloodCrystalId id,
            out BloodCrystalRuntime2D? runtime)
        {
            EnsureInitialized();
            return _service!.TryGetActive(id, out runtime);
        }

        public void Dispose()
        {
            // Does nothing when not initialized, so a second Dispose, or OnDestroy after an
            // explicit Dispose, has no effect.
            if (!_isInitialized)
                return;

            _service!.Dispose();
            _service = null;
            _lastAppliedSimulationStep = default;
            _hasAppliedSimulationStep = false;
            _isInitialized = false;
        }

        private void OnDestroy()
        {
            Dispose();
        }

        private void BeginSimulationStepApplication(SimulationStepId simulationStepId)
        {
            if (!simulationStepId.IsInitialized)
                throw new ArgumentException("Идентификатор simulation step должен быть инициализирован.", nameof(simulationStepId));

            // Example: after step 5 is applied, step 5 or 4 compares as less than or equal and
            // throws; step 6 is accepted and recorded.
            if (_hasAppliedSimulationStep &&
                simulationStepId.CompareTo(_lastAppliedSimulationStep) <= 0)
            {
                throw new InvalidOperationException(
                    "Blood crystal pool получил повторный или устаревший frame. " +
                    $"Последний шаг: {_lastAppliedSimulationStep}; " +
                    $"полученный шаг: {simulationStepId}.");
            }

            _lastAppliedSimulationStep = simulationStepId;
            _hasAppliedSimulationStep = true;
        }

        private void EnsureInitialized()
        {
            // Also checks the service itself, which the non-null assertions after this call rely
            // on.
            if (!_isInitialized || _service == null)
                throw new InvalidOperationException("Blood crystal pool ещё не инициализирован.");
        }
    }
}
