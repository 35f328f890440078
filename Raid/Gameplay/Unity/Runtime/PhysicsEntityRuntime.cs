/*
 * Binds a gameplay entity to a dynamic Rigidbody2D and its root collider, turning simulation
 * frames into placement, velocity and gravity writes on that body and reading the body back as
 * observations. The lifecycle runs PrepareForSpawn, which checks the scene setup, records the base
 * gravity scale and builds the contact probe and one-way platform controller, then Initialize with
 * an id, then per-step calls, and finally ResetForReuse, which returns every field to the
 * unprepared state. A contact capture records the ground body carrying the entity and that body's
 * velocity. The velocity calculation uses this to separate the entity's own motion from the
 * carrier's, and applying the velocity commits which carrier was included. Frames must belong to
 * this entity and arrive with strictly increasing step ids.
 */
using System;
using UnityEngine;
using Raid.Gameplay.Bodies;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Motion;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Unity.Physics;
using Raid.Gameplay.Space;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Unity.Presentation;
using Raid.Core.Space;
using Raid.Gameplay.Simulation;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Runtime
{
    /// <summary>
    /// Общая Unity-обвязка для сущности с динамическим Rigidbody2D.
    /// </summary>
    public abstract class PhysicsEntityRuntime : MonoBehaviour
    {
        /// <summary>
        /// Must sit on this GameObject, be Dynamic, leave X and Y unfrozen and freeze rotation;
        /// ValidateLocalConfiguration enforces all of this during PrepareForSpawn.
        /// </summary>
        [SerializeField]
        private Rigidbody2D _rigidbody;

        /// <summary>
        /// Must be on this GameObject, enabled, not a trigger and attached to _rigidbody; the same
        /// collider feeds the contact probe, the one-way platform controller and the bounds
        /// observation.
        /// </summary>
        [SerializeField]
        private Collider2D _rootCollider;

        /// <summary>
        /// Prepared with this transform in PrepareForSpawn, receives facing on every applied frame
        /// and is reset on reuse.
        /// </summary>
        [SerializeField]
        private CreatureAnchors2D _anchors;

        /// <summary>
        /// Optional sibling component looked up in PrepareForSpawn; every use is null-conditional,
        /// so an entity without it skips physics-side facing.
        /// </summary>
        private CreatureFacingPhysics2D _facingPhysics;

        /// <summary>
        /// Set only by BindPresentationRoot and cleared on reset; frame, tick and late-tick
        /// forwarding skip it when null, while PresentHealing throws.
        /// </summary>
        private EntityPresentationRoot _presentationRoot;

        /// <summary>
        /// Built in PrepareForSpawn; CaptureObservationCore throws while it is null.
        /// </summary>
        private BodyContactProbe2D _contactProbe;

        /// <summary>
        /// Ground body reported by the most recent contact capture, or null; this is what the next
        /// velocity calculation treats as the current carrier.
        /// </summary>
        private Rigidbody2D _observedSupportingBody;

        /// <summary>
        /// Forced to zero whenever no body is observed, so it can be added to a velocity without
        /// another check.
        /// </summary>
        private Vector2 _observedSupportingVelocity;

        /// <summary>
        /// Carrier whose velocity was added into the last velocity written to the rigidbody; null
        /// when that write did not ride a carrier.
        /// </summary>
        private Rigidbody2D _appliedSupportingBody;

        /// <summary>
        /// Carrier velocity contained in the last written velocity; it is subtracted from the
        /// rigidbody velocity on the next step to recover the entity's own motion.
        /// </summary>
        private Vector2 _appliedSupportingVelocity;

        /// <summary>
        /// Built in PrepareForSpawn; placement and reset call RestoreAll on it before the reference
        /// is dropped.
        /// </summary>
        private OneWayPlatformCollisionController2D _oneWayPlatformCollisionController;

        private EntityId _entityId;

        /// <summary>
        /// Read from the rigidbody at prepare time; restored after dash or suppressed gravity, on
        /// placement and on reset, and used to predict one step of gravity in the fall-speed clamp.
        /// </summary>
        private float _baseGravityScale;

        /// <summary>
        /// RestoreBaseGravityScale is a silent no-op without this flag, while ApplyMotionVelocity
        /// throws.
        /// </summary>
        private bool _hasBaseGravityScale;
        /// <summary>
        /// Last step id accepted; while the flag below is false, the next frame passes whatever its
        /// id.
        /// </summary>
        private SimulationStepId _lastAppliedSimulationStep;
        private bool _hasAppliedSimulationStep;

        /// <summary>
        /// PrepareForSpawn sets this and Initialize requires it, so initialized without prepared is
        /// only an inconsistent state that ResetForReuse refuses.
        /// </summary>
        private bool _isPrepared;

        private bool _isInitialized;

        /// <summary>
        /// Показывает, назначен ли scene-local идентификатор.
        /// </summary>
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Показывает, выполнена ли локальная подготовка перед активацией.
        /// </summary>
        public bool IsPrepared => _isPrepared;

        /// <summary>
        /// Runtime Rigidbody2D сущности.
        /// </summary>
        public Rigidbody2D Rigidbody => _rigidbody;

        /// <summary>
        /// Корневой коллайдер, объединённый с основным телом.
        /// </summary>
        public Collider2D RootCollider => _rootCollider;

        /// <summary>
        /// Ссылка на компонент якорей.
        /// </summary>
        public CreatureAnchors2D Anchors => _anchors;

        /// <summary>
        /// Возвращает неизменяемую геометрию якорей сущности.
        /// </summary>
        public CreatureAnchorLayout2D AnchorLayout
        {
            get
            {
                // Initialization is checked before the anchor reference, so an uninitialized
                // entity reports that error even when anchors are assigned.
                EnsureInitialized();

                if (_anchors == null)
                {
                    throw new InvalidOperationException(
                        $"{GetType().Name} не содержит Creature Anchors.");
                }

                return _anchors.Layout;
            }
        }

        /// <summary>
        /// Возвращает локальный идентификатор сущности.
        /// </summary>
        public EntityId EntityId
        {
            get
            {
                EnsureInitialized();
                return _entityId;
            }
        }

        /// <summary>
        /// Выполняет синхронную локальную подготовку до первой активации объекта.
        /// Метод не публикует события и не регистрирует сущность во внешних реестрах.
        /// </summary>
        public virtual BodyObservation PrepareForSpawn()
        {
            // Both flags are tested so a second prepare is refused whether or not Initialize has
            // already run.
            if (_isPrepared || _isInitialized)
            {
                throw new InvalidOperationException(
                    $"{GetType().Name} уже подготовлен к созданию.");
            }

            // These checks run outside the try, so a failure here leaves nothing to roll back.
            ValidateLocalConfiguration();
            EnsureAnchorsAssigned();
            _facingPhysics = GetComponent<CreatureFacingPhysics2D>();

            try
            {
                _anchors.PrepareForSpawn(transform);
                // Facing physics is prepared against the anchors' facing root, so the anchors must
                // be prepared first.
                _facingPhysics?.PrepareForSpawn(transform, _anchors.FacingRoot);

                // Recorded before any dash or gravity suppression can lower it, making it the
                // value every later restore returns to.
                _baseGravityScale = _rigidbody.gravityScale;
                _hasBaseGravityScale = true;
                // The same one-way platform layer goes to both the probe and the controller,
                // keeping contact detection and collision policy on one layer.
                int oneWayPlatformLayer = GameplayPhysicsLayers.GetRequiredLayer(
                    "OneWayPlatform");
                LayerMask contactMask = GameplayPhysicsLayers.GetRequiredMask(
                    "World",
                    "OneWayPlatform",
                    "DamageableObject");
                _contactProbe = new BodyContactProbe2D(_rootCollider, contactMask, oneWayPlatformLayer);
                _oneWayPlatformCollisionController =
                    new OneWayPlatformCollisionController2D(_rootCollider, oneWayPlatformLayer);

                // The core path is used because CaptureObservation's initialization check would
                // reject an entity that is not yet initialized.
                BodyObservation observation = CaptureObservationCore();

                // The capture above has just set the observed carrier; clearing it means this
                // spawn snapshot does not feed carrier velocity into the first motion step, and a
                // later capture sets it again.
                ClearSupportingGroundState();
                _isPrepared = true;
                return observation;
            }
            catch
            {
                // Undoes what the try built so the instance stays unprepared and can attempt
                // PrepareForSpawn again; the gravity scale was only read, so the rigidbody needs
                // no restore.
                _oneWayPlatformCollisionController = null;
                ClearSupportingGroundState();
                _contactProbe = null;
                _hasBaseGravityScale = false;
                _facingPhysics?.ResetForReuse();
                _facingPhysics = null;
                _anchors?.ResetForReuse();
                throw;
            }
        }

        /// <summary>
        /// Назначает идентификатор только после прохождения проверки всех локальных зависимостей.
        /// Повторная инициализация запрещена, чтобы исключить скрытую перепривязку сущности.
        /// </summary>
        public void Initialize(EntityId entityId)
        {
            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    $"{GetType().Name} уже инициализирован.");
            }

            // Checked in this order: already initialized, then not prepared, then an uninitialized
            // id; the id and flag are written only after all three pass.
            if (!_isPrepared)
            {
                throw new InvalidOperationException(
                    $"{GetType().Name} должен быть подготовлен через PrepareForSpawn.");
            }

            if (!entityId.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор сущности должен быть инициализирован.",
                    nameof(entityId));
            }

            _entityId = entityId;
            _isInitialized = true;
        }

        /// <summary>
        /// Возвращает инициализированный runtime-объект во временно отключённое пулируемое состояние.
        /// </summary>
        public virtual void ResetForReuse()
        {
            // Accepts a prepared-only entity (a spawn that was never initialized) and a prepared
            // and initialized one; rejects the other two flag combinations.
            if (!_isPrepared && !_isInitialized)
            {
                throw new InvalidOperationException(
                    $"{GetType().Name} не находится в состоянии создания или активности.");
            }

            if (_isInitialized && !_isPrepared)
            {
                throw new InvalidOperationException(
                    $"{GetType().Name} находится в несогласованном состоянии.");
            }

            EnsureRigidbodyAssigned();

            // RestoreAll runs while the controller is still referenced; the reference is nulled
            // further down.
            _oneWayPlatformCollisionController?.RestoreAll();
            // Must precede clearing _hasBaseGravityScale at the end, since the restore does
            // nothing without that flag.
            RestoreBaseGravityScale();

            ClearSupportingGroundState();
            // Zeroed so a pooled object does not resume with the previous life's motion.
            _rigidbody.linearVelocity = Vector2.zero;
            _rigidbody.angularVelocity = 0f;
            _presentationRoot = null;
            _facingPhysics?.ResetForReuse();
            _facingPhysics = null;
            _anchors?.ResetForReuse();
            _entityId = default;
            // Clearing the step history lets a reused instance accept any step id on its next
            // life.
            _lastAppliedSimulationStep = default;
            _hasAppliedSimulationStep = false;
            _oneWayPlatformCollisionController = null;
            _contactProbe = null;
            _isInitialized = false;
            _isPrepared = false;
            _hasBaseGravityScale = false;
        }

        /// <summary>
        /// Формирует снимок тела. Не изменяет Rigidbody2D.
        /// </summary>
        public BodyObservation CaptureObservation()
        {
            // Although the rigidbody is untouched, the capture overwrites the observed carrier
            // fields, so the carrier seen here is the one the next velocity calculation uses.
            EnsureInitialized();
            return CaptureObservationCore();
        }

        /// <summary>
        /// Requires both initialization and the controller, and passes the fixed step length
        /// through unchanged.
        /// </summary>
        public void UpdateOneWayPlatformCollisionPolicy(float fixedDeltaTime)
        {
            EnsureInitialized();
            EnsureOneWayPlatformCollisionControllerCreated();

            _oneWayPlatformCollisionController.UpdatePolicy(fixedDeltaTime);
        }

        /// <summary>
        /// Protected entry for subclasses; the result is whatever the controller reports.
        /// </summary>
        protected bool TryBeginOneWayPlatformDrop()
        {
            EnsureInitialized();
            EnsureOneWayPlatformCollisionControllerCreated();

            return _oneWayPlatformCollisionController.TryBeginDrop();
        }

        public virtual void ApplySimulationFrame(
            CreatureSimulationFrame frame,
            float fixedDeltaTime)
        {
            // The step check runs first, so a stale or duplicate frame throws before the body is
            // touched.
            BeginSimulationFrameApplication(frame);

            // Placement and motion are exclusive: a placement frame zeroes velocity and ignores
            // the motion intent for that step, while OnSimulationFrameApplied runs in both cases.
            if (frame.HasBodyPlacementRequest)
            {
                ApplyBodyPlacement(frame.BodyPlacementRequest);
            }
            else
            {
                ApplyMotionIntent(frame.MotionIntent, fixedDeltaTime);
            }

            OnSimulationFrameApplied(frame);
        }

        /// <summary>
        /// Возвращает границы корневого коллайдера в мировых координатах.
        /// Не изменяет Rigidbody2D.
        /// </summary>
        public BodyBounds2D CaptureBoundsObservation()
        {
            EnsureInitialized();
            EnsureRootColliderAssigned();

            // Only x and y of the 3D bounds are used; a NaN or infinite component throws instead
            // of producing an observation.
            Bounds bounds = _rootCollider.bounds;
            Vector3 center = bounds.center;
            Vector3 size = bounds.size;

            if (!IsFinite(center.x) ||
                !IsFinite(center.y) ||
                !IsFinite(size.x) ||
                !IsFinite(size.y))
            {
                throw new InvalidOperationException(
                    "Границы Collider2D должны содержать конечные координаты.");
            }

            return new BodyBounds2D(
                new WorldPosition2D(center.x, center.y),
                size.x,
                size.y);
        }

        protected virtual void OnSimulationFrameApplied(
            CreatureSimulationFrame frame)
        {
            EnsureAnchorsAssigned();

            // Facing from the frame's aim state goes to the anchors, then the optional facing
            // physics, then the presentation root when bound.
            HorizontalFacing facing = frame.AimState.HorizontalFacing;

            _anchors.ApplyFacing(facing);
            _facingPhysics?.ApplyFacing(facing);

            _presentationRoot?.ApplySimulationFrame(frame);
        }

        protected void ApplyBodyPlacement(BodyPlacementRequest request)
        {
            // The request is validated before the entity's own state, so a bad request is reported
            // even on an uninitialized entity.
            if (!request.IsInitialized)
            {
                throw new ArgumentException(
                    "Запрос установки тела должен быть инициализирован.",
                    nameof(request));
            }

            EnsureInitialized();
            EnsureRigidbodyAssigned();
            EnsureOneWayPlatformCollisionControllerCreated();

            // Placement acts as a teleport: collision policy, gravity and carrier state are reset
            // so the next motion step applies no carrier compensation.
            _oneWayPlatformCollisionController.RestoreAll();
            RestoreBaseGravityScale();
            ClearSupportingGroundState();

            _rigidbody.linearVelocity = Vector2.zero;
            _rigidbody.angularVelocity = 0f;
            // Position is written on the rigidbody, and WakeUp makes a sleeping body simulate at
            // the new spot.
            _rigidbody.position = new Vector2(
                request.Position.X,
                request.Position.Y);
            _rigidbody.WakeUp();
        }

        protected void BeginSimulationFrameApplication(CreatureSimulationFrame frame)
        {
            ValidateSimulationFrameEntity(frame);

            // CompareTo <= 0 rejects both duplicates and older ids; after step 5, steps 5 and 4
            // throw and step 6 passes.
            if (_hasAppliedSimulationStep &&
                frame.SimulationStepId.CompareTo(_lastAppliedSimulationStep) <= 0)
            {
                throw new InvalidOperationException(
                    "Simulation frame является повторным или устаревшим. " +
                    $"Последний шаг: {_lastAppliedSimulationStep}; " +
                    $"полученный шаг: {frame.SimulationStepId}.");
            }

            // Recorded as soon as validation passes, so the id counts as used even if placement or
            // motion then throws.
            _lastAppliedSimulationStep = frame.SimulationStepId;
            _hasAppliedSimulationStep = true;
        }

        private void ValidateSimulationFrameEntity(CreatureSimulationFrame frame)
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException(
                    $"{GetType().Name} ещё не инициализирован.");
            }

            if (!frame.IsInitialized)
            {
                throw new ArgumentException(
                    "Simulation frame должен быть инициализирован.",
                    nameof(frame));
            }

            // Reads the EntityId property, which repeats the initialization check.
            if (frame.EntityId != EntityId)
            {
                throw new InvalidOperationException(
                    "Simulation frame относится к другой scene-local сущности.");
            }
        }

        /// <summary>
        /// Вычисляет следующую скорость без записи в Rigidbody2D.
        /// </summary>
        public Vector2 CalculateMotionVelocity(
            MotionIntent intent,
            float fixedDeltaTime)
        {
            EnsureInitialized();
            EnsureRigidbodyAssigned();
            ValidateIntentEntity(intent);

            // This velocity still contains any carrier velocity added on the previous step.
            Vector2 currentVelocity = _rigidbody.linearVelocity;
            EnsureFinite(currentVelocity, nameof(currentVelocity));

            // An override is returned as given, skipping dash, gravity clamp, carrier velocity and
            // impulse.
            if (intent.HasVelocityOverride)
            {
                Vector2 velocityOverride = new Vector2(
                    intent.VelocityOverride.X,
                    intent.VelocityOverride.Y);

                EnsureFinite(velocityOverride, nameof(velocityOverride));
                return velocityOverride;
            }

            Vector2 nextVelocity;

            // Dash uses the target horizontal speed with zero vertical; no carrier is added
            // because CanUseSupportingGround is false while dashing, but the impulse below still
            // applies.
            if (intent.IsDashActive)
            {
                nextVelocity = new Vector2(intent.TargetHorizontalSpeed, 0f);
            }
            else
            {
                bool usesSupportingGround = CanUseSupportingGround(intent);

                Vector2 gameplayVelocity = GetCurrentGameplayVelocity(
                    currentVelocity,
                    usesSupportingGround);

                // The calculator receives the whole gameplay velocity but only the X of its
                // returned change is used.
                LinearVelocity2D horizontalDelta =
                    HorizontalVelocityChangeCalculator.CalculateVelocityChange(
                        new LinearVelocity2D(
                            gameplayVelocity.x,
                            gameplayVelocity.y),
                        intent,
                        fixedDeltaTime);

                float verticalVelocity =
                    VerticalVelocityChangeCalculator.CalculateNextVelocity(
                        gameplayVelocity.y,
                        intent,
                        fixedDeltaTime);
                // Predicts the gravity the next physics step will add, using the base scale; with
                // gravity.y -9.81, scale 2 and step 0.02 it is -0.3924, so for a maximum fall of
                // 15 a vertical of -15 becomes -14.6076 and lands at -15 after gravity.
                float projectedGravityPerStep =
                    Physics2D.gravity.y * _baseGravityScale * fixedDeltaTime;

                if (verticalVelocity + projectedGravityPerStep < -intent.MaximumFallSpeed)
                {
                    verticalVelocity =
                        -intent.MaximumFallSpeed - projectedGravityPerStep;
                }

                nextVelocity = new Vector2(
                    gameplayVelocity.x + horizontalDelta.X,
                    verticalVelocity);

                // Adding the carrier back makes the entity move with its platform;
                // GetCurrentGameplayVelocity removes it again next step.
                if (usesSupportingGround)
                {
                    nextVelocity += _observedSupportingVelocity;
                }
            }

            // The impulse is added after the clamp, so in that step it can push the vertical speed
            // past the maximum fall speed.
            Vector2 finalVelocity = new Vector2(
                nextVelocity.x + intent.VelocityImpulse.X,
                nextVelocity.y + intent.VelocityImpulse.Y);

            EnsureFinite(finalVelocity, nameof(finalVelocity));
            return finalVelocity;
        }

        /// <summary>
        /// Записывает вычисленную скорость в runtime Rigidbody2D.
        /// </summary>
        public virtual void ApplyMotionVelocity(
            MotionIntent intent,
            Vector2 nextVelocity)
        {
            EnsureInitialized();
            EnsureRigidbodyAssigned();
            EnsureBaseGravityScaleCaptured();
            ValidateIntentEntity(intent);
            EnsureFinite(nextVelocity, nameof(nextVelocity));

            // Set on every call, so gravity zeroed for a dash or suppression returns to the base
            // scale on the first ordinary step.
            _rigidbody.gravityScale =
                intent.IsDashActive || intent.SuppressGravity
                ? 0f
                : _baseGravityScale;

            if (_rigidbody.linearVelocity != nextVelocity)
            {
                _rigidbody.linearVelocity = nextVelocity;
            }

            // Committed after the write, so the carrier state matches the velocity just stored; a
            // capture between calculation and application could commit a different carrier from
            // the one added.
            CommitSupportingGroundState(intent);
        }

        /// <summary>
        /// Последовательно вычисляет и применяет скорость через
        /// CalculateMotionVelocity и ApplyMotionVelocity.
        /// </summary>
        public void ApplyMotionIntent(
            MotionIntent intent,
            float fixedDeltaTime)
        {
            // CalculateMotionVelocity changes no state, so the two calls can also be made
            // separately with the same intent.
            Vector2 nextVelocity = CalculateMotionVelocity(intent, fixedDeltaTime);
            ApplyMotionVelocity(intent, nextVelocity);
        }

        protected void RestoreBaseGravityScale()
        {
            // Returns silently before preparation or after reset, so reset and placement paths can
            // call it without checking.
            if (!_hasBaseGravityScale || _rigidbody == null)
            {
                return;
            }

            _rigidbody.gravityScale = _baseGravityScale;
        }

        private void EnsureBaseGravityScaleCaptured()
        {
            if (!_hasBaseGravityScale)
            {
                throw new InvalidOperationException(
                    $"{GetType().Name} не содержит сохранённый gravity scale.");
            }
        }

        private void EnsureAnchorsAssigned()
        {
            if (_anchors == null)
            {
                throw new InvalidOperationException(
                    $"{GetType().Name} не содержит ссылку на CreatureAnchors2D.");
            }
        }

        private BodyObservation CaptureObservationCore()
        {
            EnsureRigidbodyAssigned();
            EnsureContactProbeCreated();

            // The probe reports contacts plus the active carrier and its velocity; that velocity
            // must be finite even when no carrier is reported, and is then replaced with zero.
            BodyContacts2D contacts = _contactProbe.CaptureContacts(
                out Rigidbody2D activeSupportingBody,
                out Vector2 supportingVelocity);
            EnsureFinite(supportingVelocity, nameof(supportingVelocity));

            _observedSupportingBody = activeSupportingBody;
            _observedSupportingVelocity = _observedSupportingBody != null
                ? supportingVelocity
                : Vector2.zero;

            Vector2 position = _rigidbody.position;
            Vector2 linearVelocity = _rigidbody.linearVelocity;

            EnsureFinite(position, nameof(position));
            EnsureFinite(linearVelocity, nameof(linearVelocity));

            return new BodyObservation(
                new WorldPosition2D(position.x, position.y),
                new LinearVelocity2D(linearVelocity.x, linearVelocity.y),
                contacts);
        }

        private bool CanUseSupportingGround(MotionIntent intent)
        {
            // A carrier counts only when not dashing, not dropping through a one-way platform, and
            // a body was observed.
            return !intent.IsDashActive &&
                !intent.OneWayPlatformDropRequested &&
                _observedSupportingBody != null;
        }

        private Vector2 GetCurrentGameplayVelocity(
            Vector2 currentVelocity,
            bool usesSupportingGround)
        {
            // Three cases: the same carrier as last step has its full velocity removed, e.g.
            // rigidbody (5,2) minus applied (3,2) gives (2,0); a newly used carrier keeps x and
            // zeroes y, as on landing; leaving a carrier removes only its y, so (5,2) becomes
            // (5,0) and platform horizontal momentum is kept.
            bool hasAppliedSupportingBody = _appliedSupportingBody != null;
            bool continuesAppliedSupportingBody =
                usesSupportingGround &&
                hasAppliedSupportingBody &&
                _observedSupportingBody == _appliedSupportingBody;

            Vector2 gameplayVelocity = currentVelocity;

            if (continuesAppliedSupportingBody)
            {
                gameplayVelocity -= _appliedSupportingVelocity;
            }
            else if (usesSupportingGround)
            {
                gameplayVelocity.y = 0f;
            }
            else if (hasAppliedSupportingBody)
            {
                gameplayVelocity.y -= _appliedSupportingVelocity.y;
            }

            EnsureFinite(gameplayVelocity, nameof(gameplayVelocity));
            return gameplayVelocity;
        }

        private void CommitSupportingGroundState(MotionIntent intent)
        {
            // An override or an unusable carrier clears the applied state, since no carrier
            // velocity was added to that write and nothing must be subtracted next step.
            if (intent.HasVelocityOverride || !CanUseSupportingGround(intent))
            {
                _appliedSupportingBody = null;
                _appliedSupportingVelocity = Vector2.zero;
                return;
            }

            _appliedSupportingBody = _observedSupportingBody;
            _appliedSupportingVelocity = _observedSupportingVelocity;
        }

        private void ClearSupportingGroundState()
        {
            // Clears both observed and applied carriers, so neither the next calculation nor the
            // one after it compensates for a previous body.
            _observedSupportingBody = null;
            _observedSupportingVelocity = Vector2.zero;
            _appliedSupportingBody = null;
            _appliedSupportingVelocity = Vector2.zero;
        }

        private void ValidateLocalConfiguration()
        {
            // Reference checks come first so the later comparisons never dereference a missing
            // component.
            EnsureRigidbodyAssigned();
            EnsureRootColliderAssigned();

            if (_rigidbody.gameObject != gameObject)
            {
                throw new InvalidOperationException(
                    $"Rigidbody2D должен находиться на том же GameObject, что и {GetType().Name}.");
            }

            if (_rootCollider.gameObject != gameObject)
            {
                throw new InvalidOperationException(
                    $"Корневой Collider2D должен находиться на том же GameObject, что и {GetType().Name}.");
            }

            if (_rootCollider.attachedRigidbody != _rigidbody)
            {
                throw new InvalidOperationException(
                    "Корневой Collider2D должен быть связан с runtime Rigidbody2D.");
            }

            if (_rigidbody.bodyType != RigidbodyType2D.Dynamic)
            {
                throw new InvalidOperationException(
                    "Runtime Rigidbody2D должен быть динамическим.");
            }

            RigidbodyConstraints2D constraints = _rigidbody.constraints;

            // Both axes must stay free because velocity writes drive X and Y; rotation must be
            // frozen because angular velocity is only ever zeroed, never controlled.
            if ((constraints & RigidbodyConstraints2D.FreezePositionX) != 0 ||
                (constraints & RigidbodyConstraints2D.FreezePositionY) != 0)
            {
                throw new InvalidOperationException(
                    "Runtime Rigidbody2D не должен блокировать оси X или Y.");
            }

            if ((constraints & RigidbodyConstraints2D.FreezeRotation) == 0)
            {
                throw new InvalidOperationException(
                    "Runtime Rigidbody2D должен блокировать вращение.");
            }

            if (!_rootCollider.enabled)
            {
                throw new InvalidOperationException(
                    "Корневой Collider2D должен быть включён.");
            }

            if (_rootCollider.isTrigger)
            {
                throw new InvalidOperationException(
                    "Корневой Collider2D не должен быть trigger-коллайдером.");
            }
        }

        private void ValidateIntentEntity(MotionIntent intent)
        {
            // Compares against the field directly; every caller has already checked
            // initialization.
            if (intent.EntityId != _entityId)
            {
                throw new InvalidOperationException(
                    "Motion intent относится к другой scene-local сущности.");
            }
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException(
                    $"{GetType().Name} ещё не инициализирован.");
            }
        }

        private void EnsureRigidbodyAssigned()
        {
            if (_rigidbody == null)
            {
                throw new InvalidOperationException(
                    $"{GetType().Name} не содержит ссылку на Rigidbody2D.");
            }
        }

        private void EnsureRootColliderAssigned()
        {
            if (_rootCollider == null)
            {
                throw new InvalidOperationException(
                    $"{GetType().Name} не содержит ссылку на корневой Collider2D.");
            }
        }

        private void EnsureContactProbeCreated()
        {
            if (_contactProbe == null)
            {
                throw new InvalidOperationException(
                    $"{GetType().Name} не содержит инициализированный contact probe.");
            }
        }

        private static void EnsureFinite(Vector2 value, string valueName)
        {
            // NaN or infinite components throw here, before they can reach the rigidbody or an
            // observation.
            if (!IsFinite(value.x) || !IsFinite(value.y))
            {
                throw new InvalidOperationException(
                    $"Значение '{valueName}' должно содержать конечные координаты.");
            }
        }

        private void EnsureOneWayPlatformCollisionControllerCreated()
        {
            if (_oneWayPlatformCollisionController == null)
            {
                throw new InvalidOperationException(
                    $"{GetType().Name} не содержит one-way platform collision controller.");
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Связывает presentation root с runtime-сущностью.
        /// Повторная привязка запрещена, чтобы исключить отдачу одного presentation root
        /// нескольким активным сущностям.
        /// </summary>
        public void BindPresentationRoot(
            EntityPresentationRoot presentationRoot)
        {
            // Checked in this order: initialization, an existing binding, null argument, the
            // root's own initialization, then hierarchy.
            EnsureInitialized();

            if (_presentationRoot != null)
            {
                throw new InvalidOperationException(
                    $"{GetType().Name} уже содержит presentation root.");
            }

            if (presentationRoot == null)
            {
                throw new ArgumentNullException(nameof(presentationRoot));
            }

            if (!presentationRoot.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Presentation root должен быть инициализирован до binding.");
            }

            // Transform.IsChildOf also accepts this transform itself, so a root on the entity's
            // own object passes, as does any descendant.
            if (!presentationRoot.transform.IsChildOf(transform))
            {
                throw new InvalidOperationException(
                    "Presentation root относится к другой runtime-сущности.");
            }

            _presentationRoot = presentationRoot;
        }

        /// <summary>
        /// Пересылает событие лечения в presentation root.
        /// Не рассчитывает величину и не изменяет здоровье.
        /// </summary>
        public void PresentHealing(float amount)
        {
            EnsureInitialized();

            // Unlike tick forwarding, healing throws when no root is bound.
            if (_presentationRoot == null)
            {
                throw new InvalidOperationException(
                    $"{GetType().Name} не содержит presentation root.");
            }

            _presentationRoot.PresentHealing(amount);
        }
        /// <summary>
        /// Пересылает обновление визуала в presentation root.
        /// </summary>
        public virtual void TickPresentation(float deltaTime)
        {
            EnsureInitialized();

            // Zero is allowed; negative, NaN and infinite step lengths throw before the root sees
            // them.
            if (float.IsNaN(deltaTime) ||
                float.IsInfinity(deltaTime) ||
                deltaTime < 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(deltaTime));
            }

            _presentationRoot?.Tick(deltaTime);
        }

        /// <summary>
        /// Пересылает позднюю фазу визуала в presentation root.
        /// </summary>
        public virtual void LateTickPresentation()
        {
            // Only initialization is checked; without a bound root the call does nothing.
            EnsureInitialized();
            _presentationRoot?.LateTick();
        }
    }
}
