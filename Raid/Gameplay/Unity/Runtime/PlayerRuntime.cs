/*
 * Applies core-produced simulation frames and motion intents to the player's physics body, then
 * passes each applied frame to the attached runtime controllers. It moves the GameObject between
 * the Player and PlayerDash layers according to whether damage contacts are ignored, resolving
 * both layer indices lazily once. Controllers come from a serialized array; a single legacy
 * serialized reference is used only when that array is null or empty. ValidateRuntimeModules and
 * BindRuntimeControllers must succeed before frames arrive, since per-frame dispatch throws on any
 * unbound controller. A failed bind resets the controllers already bound and rethrows.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using UnityEngine.Serialization;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Motion;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Physics;
using Raid.Gameplay.Unity.Presentation;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;

namespace Raid.Gameplay.Unity.Runtime
{
    // Scene-local Input/Physics-адаптер игрока.
    // Разрешённые входные намерения формирует ядро, а этот компонент
    // только применяет готовый MotionIntent к телу.
    [DisallowMultipleComponent]
    public sealed class PlayerRuntime : PhysicsEntityRuntime, ICombatTargetRuntime2D
    {
        /// <summary>
        /// -1 marks an unresolved layer; EnsurePhysicsLayersResolved fills both indices on first
        /// use.
        /// </summary>
        private int _playerLayer = -1;
        private int _playerDashLayer = -1;

        /// <summary>
        /// Controller list; whenever it has entries, the legacy field below is ignored.
        /// </summary>
        [SerializeField]
        private PlayerRuntimeController2D[] _runtimeControllers = Array.Empty<PlayerRuntimeController2D>();

        /// <summary>
        /// Loaded from data saved under either former field name. It is read only when
        /// _runtimeControllers is null or empty.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        [FormerlySerializedAs("_runtimeController")]
        [FormerlySerializedAs("_primaryWeaponRuntime")]
        private PlayerRuntimeController2D _legacyRuntimeController;

        public CreatureFaction Faction => CreatureFaction.Player;

        /// <summary>
        /// Returns the first controller, or null when none is configured.
        /// </summary>
        [Obsolete("Используется только для compatibility. Player может содержать несколько runtime-controller.")]
        public PlayerRuntimeController2D RuntimeController
        {
            get
            {
                return GetRuntimeControllerCount() > 0
                    ? GetRuntimeControllerAt(0)
                    : null;
            }
        }

        /// <summary>
        /// The layer is set to Player before the base spawn preparation, so the body never starts
        /// in the dash layer.
        /// </summary>
        public override BodyObservation PrepareForSpawn()
        {
            EnsurePhysicsLayersResolved();
            gameObject.layer = _playerLayer;
            return base.PrepareForSpawn();
        }

        /// <summary>
        /// Every controller must be non-null and bound, otherwise presentation throws instead of
        /// skipping it.
        /// </summary>
        public override void LateTickPresentation()
        {
            base.LateTickPresentation();

            int count = GetRuntimeControllerCount();
            for (int i = 0; i < count; i++)
            {
                PlayerRuntimeController2D controller = GetRuntimeControllerAt(i);
                if (controller == null)
                    throw new InvalidOperationException(
                        "PlayerRuntime содержит пустой runtime controller.");
                if (!controller.IsBound)
                    throw new InvalidOperationException(
                        "Player runtime controller не был связан при создании игрока.");

                controller.LateTickPresentation();
            }
        }

        /// <summary>
        /// This path picks the layer from intent.IsDashActive, whereas ApplySimulationFrame uses
        /// frame.IgnoresDamageContacts.
        /// </summary>
        public override void ApplyMotionVelocity(MotionIntent intent, Vector2 nextVelocity)
        {
            EnsureIntentTargetsRuntime(intent);
            ApplyRuntimeProfiles(intent, intent.IsDashActive);
            base.ApplyMotionVelocity(intent, nextVelocity);
        }

        public override void ApplySimulationFrame(
            CreatureSimulationFrame frame,
            float fixedDeltaTime)
        {
            BeginSimulationFrameApplication(frame);

            MotionIntent intent = frame.MotionIntent;
            EnsureIntentTargetsRuntime(intent);
            // Placement frames skip velocity calculation. The layer is reset to Player before
            // placement, then set from IgnoresDamageContacts, and controllers still receive the
            // frame.
            if (frame.HasBodyPlacementRequest)
            {
                EnsurePhysicsLayersResolved();
                RestorePlayerLayer();
                ApplyBodyPlacement(frame.BodyPlacementRequest);
                gameObject.layer = frame.IgnoresDamageContacts
                    ? _playerDashLayer
                    : _playerLayer;
                OnSimulationFrameApplied(frame);
                return;
            }
            // Normal frames set the layer and handle a platform-drop request before the velocity
            // for this step is computed and applied.
            ApplyRuntimeProfiles(intent, frame.IgnoresDamageContacts);
            Vector2 motionVelocity = CalculateMotionVelocity(
                intent,
                fixedDeltaTime);
            base.ApplyMotionVelocity(intent, motionVelocity);
            // Controllers run after the velocity has been passed to the base class; the dash
            // runtime reads the body's velocity for its sweep.
            OnSimulationFrameApplied(frame);
        }

        /// <summary>
        /// Controllers are reset first (null entries skipped), then the layer is restored to
        /// Player, then the base state is reset.
        /// </summary>
        public override void ResetForReuse()
        {
            int count = GetRuntimeControllerCount();
            for (int i = 0; i < count; i++)
                GetRuntimeControllerAt(i)?.ResetForReuse();

            RestorePlayerLayer();
            base.ResetForReuse();
        }

        public void ValidateRuntimeModules()
        {
            int count = GetRuntimeControllerCount();
            // At least one controller is required; frame dispatch enforces the same rule.
            if (count <= 0)
                throw new InvalidOperationException(
                    "PlayerRuntime не содержит runtime controller.");

            for (int i = 0; i < count; i++)
            {
                PlayerRuntimeController2D controller =
                    GetRuntimeControllerAt(i);
                if (controller == null)
                    throw new InvalidOperationException(
                        "PlayerRuntime содержит пустую ссылку runtime controller.");

                // Pairwise scan for a repeated reference, which would otherwise receive Bind and
                // every frame twice.
                for (int j = 0; j < i; j++)
                {
                    if (controller == GetRuntimeControllerAt(j))
                        throw new InvalidOperationException(
                            "PlayerRuntime содержит повторяющийся runtime controller.");
                }

                controller.ValidateConfiguration(this);
            }
        }

        /// <summary>
        /// Checks only the pools it receives and passes null for the explosive pool. A controller
        /// needing that pool, such as the dash runtime, then throws during Bind.
        /// </summary>
        public void BindRuntimeControllers(
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ProjectilePoolRuntime2D projectiles,
            HomingProjectilePoolRuntime2D homingProjectiles)
        {
            if (projectiles == null)
                throw new ArgumentNullException(nameof(projectiles));
            if (!projectiles.IsInitialized)
                throw new InvalidOperationException(
                    "Projectile pool должен быть инициализирован до binding Player.");
            if (homingProjectiles == null)
                throw new ArgumentNullException(nameof(homingProjectiles));
            if (!homingProjectiles.IsInitialized)
                throw new InvalidOperationException(
                    "Homing projectile pool должен быть инициализирован до binding Player.");

            BindRuntimeControllersCore(
                runtimeInputs,
                runtimeBindings,
                projectiles,
                homingProjectiles,
                null);
        }

        // Compatibility overload для binding без homing-пула.
        public void BindRuntimeControllers(
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ProjectilePoolRuntime2D projectiles)
        {
            if (projectiles == null)
                throw new ArgumentNullException(nameof(projectiles));
            if (!projectiles.IsInitialized)
                throw new InvalidOperationException(
                    "Projectile pool должен быть инициализирован до binding Player.");

            BindRuntimeControllersCore(
                runtimeInputs,
                runtimeBindings,
                projectiles,
                null,
                null);
        }

        /// <summary>
        /// Passes null for every pool, so each controller must accept missing pools or fail in its
        /// own Bind.
        /// </summary>
        public void BindRuntimeControllers(
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings)
        {
            BindRuntimeControllersCore(
                runtimeInputs,
                runtimeBindings,
                null,
                null,
                null);
        }

        public void BindRuntimeControllers(
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ProjectilePoolRuntime2D projectiles,
            HomingProjectilePoolRuntime2D homingProjectiles,
            ExplosiveProjectilePoolRuntime2D explosives)
        {
            if (projectiles == null)
                throw new ArgumentNullException(nameof(projectiles));
            if (!projectiles.IsInitialized)
                throw new InvalidOperationException(
                    "Projectile pool должен быть инициализирован до binding Player.");
            if (homingProjectiles == null)
                throw new ArgumentNullException(nameof(homingProjectiles));
            if (!homingProjectiles.IsInitialized)
                throw new InvalidOperationException(
                    "Homing projectile pool должен быть инициализирован до binding Player.");
            if (explosives == null)
                throw new ArgumentNullException(nameof(explosives));
            if (!explosives.IsInitialized)
                throw new InvalidOperationException(
                    "Explosive pool должен быть инициализирован до binding Player.");

            BindRuntimeControllersCore(
                runtimeInputs,
                runtimeBindings,
                projectiles,
                homingProjectiles,
                explosives);
        }

        private void BindRuntimeControllersCore(
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ProjectilePoolRuntime2D projectiles,
            HomingProjectilePoolRuntime2D homingProjectiles,
            ExplosiveProjectilePoolRuntime2D explosives)
        {
            if (!IsInitialized)
                throw new InvalidOperationException(
                    "PlayerRuntime должен быть инициализирован до binding runtime-controller.");
            if (runtimeInputs == null)
                throw new ArgumentNullException(nameof(runtimeInputs));
            if (runtimeBindings == null)
                throw new ArgumentNullException(nameof(runtimeBindings));

            ValidateRuntimeModules();

            int count = GetRuntimeControllerCount();
            int boundCount = 0;
            // boundCount counts only the controllers whose Bind returned, so the rollback touches
            // exactly those.
            try
            {
                for (int i = 0; i < count; i++)
                {
                    GetRuntimeControllerAt(i).Bind(
                        this,
                        runtimeInputs,
                        runtimeBindings,
                        projectiles,
                        homingProjectiles,
                        explosives);
                    boundCount++;
                }
            }
            catch
            {
                // Rolls back in reverse bind order, resetting only controllers that report bound,
                // then rethrows the original exception.
                for (int i = boundCount - 1; i >= 0; i--)
                {
                    PlayerRuntimeController2D controller =
                        GetRuntimeControllerAt(i);
                    if (controller != null && controller.IsBound)
                        controller.ResetForReuse();
                }
                throw;
            }
        }

        /// <summary>
        /// Forwards to the two-argument overload, which supplies no pools.
        /// </summary>
        [Obsolete("Используйте BindRuntimeControllers.")]
        public void BindRuntimeController(
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings)
        {
            BindRuntimeControllers(runtimeInputs, runtimeBindings);
        }

        private void ApplyRuntimeProfiles(
            MotionIntent intent,
            bool ignoresDamageContacts)
        {
            EnsurePhysicsLayersResolved();

            // Each intent that carries a drop request triggers another drop attempt.
            if (intent.OneWayPlatformDropRequested)
                TryBeginOneWayPlatformDrop();

            // Активное окно неуязвимости временно переводит Игрока в Dash-слой.
            gameObject.layer = ignoresDamageContacts
                ? _playerDashLayer
                : _playerLayer;
        }

        private void RestorePlayerLayer()
        {
            EnsurePhysicsLayersResolved();
            gameObject.layer = _playerLayer;
        }

        /// <summary>
        /// Resolves both layers once; after that the early return makes this a cheap check on every
        /// frame.
        /// </summary>
        private void EnsurePhysicsLayersResolved()
        {
            if (_playerLayer >= 0 && _playerDashLayer >= 0)
                return;

            _playerLayer = GameplayPhysicsLayers.GetRequiredLayer(
                "Player");
            _playerDashLayer = GameplayPhysicsLayers.GetRequiredLayer(
                "PlayerDash");

            // The two names must map to different layers, or switching between them would have no
            // effect.
            if (_playerLayer == _playerDashLayer)
                throw new InvalidOperationException(
                    "Player и PlayerDash должны использовать разные слои.");
        }

        /// <summary>
        /// Guards against applying another entity's intent to this body.
        /// </summary>
        private void EnsureIntentTargetsRuntime(MotionIntent intent)
        {
            if (!IsInitialized)
                throw new InvalidOperationException("PlayerRuntime ещё не инициализирован.");
            if (intent.EntityId != EntityId)
                throw new InvalidOperationException("Motion intent относится к другой scene-local сущности.");
        }

        protected override void OnSimulationFrameApplied(CreatureSimulationFrame frame)
        {
            base.OnSimulationFrameApplied(frame);

            int count = GetRuntimeControllerCount();
            // Every applied frame requires at least one controller; a player without controllers
            // fails here on every frame.
            if (count <= 0)
                throw new InvalidOperationException(
                    "PlayerRuntime не содержит runtime controller.");

            for (int i = 0; i < count; i++)
            {
                PlayerRuntimeController2D controller =
                    GetRuntimeControllerAt(i);
                if (controller == null)
                    throw new InvalidOperationException(
                        "PlayerRuntime содержит пустой runtime controller.");
                if (!controller.IsBound)
                    throw new InvalidOperationException(
                        "Player runtime controller не был связан при создании игрока.");

                controller.ApplySimulationFrame(frame);
            }
        }

        /// <summary>
        /// Uses the array length when it has entries; otherwise 1 if the legacy reference is set,
        /// else 0.
        /// </summary>
        private int GetRuntimeControllerCount()
        {
            if (_runtimeControllers != null && _runtimeControllers.Length > 0)
                return _runtimeControllers.Length;

            return _legacyRuntimeController != null ? 1 : 0;
        }

        /// <summary>
        /// In legacy mode the count is 1, so only index 0 reaches the legacy return.
        /// </summary>
        private PlayerRuntimeController2D GetRuntimeControllerAt(int index)
        {
            int count = GetRuntimeControllerCount();
            if (index < 0 || index >= count)
                throw new ArgumentOutOfRangeException(nameof(index));

            if (_runtimeControllers != null && _runtimeControllers.Length > 0)
                return _runtimeControllers[index];

            return _legacyRuntimeController;
        }
    }
}
