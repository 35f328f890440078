/*
 * Registry of the runtimes bound to the current scene: at most one player, an ordered list of
 * enemies, and a combat target index. Every bound runtime, including the player and the enemies,
 * enters two combat target dictionaries: one keyed by EntityId and one keyed by Rigidbody2D. As a
 * result, ids and physics bodies resolve to the same object. The player and enemies go through
 * typed Bind and Unbind methods, which also maintain the player field or the enemy collections.
 * Any other target must be Neutral and uses BindCombatTarget. The checks run before anything is
 * changed.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Runtime;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Binding
{
    public sealed class GameplayRuntimeBindings
    {
        /// <summary>
        /// Keeps bind order for Enemies. _enemiesById must hold exactly the same runtimes, and
        /// UnbindEnemy checks that the two agree.
        /// </summary>
        private readonly List<EnemyRuntime> _enemies = new();
        private readonly Dictionary<EntityId, EnemyRuntime> _enemiesById = new();
        /// <summary>
        /// Holds every bound target, the player and enemies included, so CombatTargetCount counts
        /// them all.
        /// </summary>
        private readonly Dictionary<EntityId, ICombatTargetRuntime2D> _combatTargetsById = new();
        /// <summary>
        /// Paired with _combatTargetsById. Each registered runtime has one entry in each
        /// dictionary, and here it is keyed by its own Rigidbody2D.
        /// </summary>
        private readonly Dictionary<Rigidbody2D, ICombatTargetRuntime2D> _combatTargetsByRigidbody = new();
        private PlayerRuntime _player;

        public bool HasPlayer => _player != null;
        public int EnemyCount => _enemies.Count;
        public int CombatTargetCount => _combatTargetsById.Count;

        /// <summary>
        /// Throws instead of returning null, so check HasPlayer first when the player may be
        /// absent.
        /// </summary>
        public PlayerRuntime Player
        {
            get
            {
                if (_player == null)
                {
                    throw new InvalidOperationException(
                        "Player Runtime ещё не связан с текущей сценой.");
                }

                return _player;
            }
        }

        public IReadOnlyList<EnemyRuntime> Enemies => _enemies;

        public void BindPlayer(PlayerRuntime runtime)
        {
            EnsureInitializedRuntime(runtime, nameof(runtime));

            if (_player != null)
            {
                throw new InvalidOperationException(
                    "Player Runtime текущей сцены уже зарегистрирован.");
            }

            EntityId entityId = runtime.EntityId;

            // An id already used by an enemy is rejected here with an enemy-specific error, before
            // RegisterCombatTarget would reject it as a duplicate combat target.
            if (_enemiesById.ContainsKey(entityId))
            {
                throw new InvalidOperationException(
                    $"EntityId {entityId} уже связан " +
                    "с Enemy Runtime.");
            }

            if (runtime.Faction != Gameplay.Combat.CreatureFaction.Player)
            {
                throw new InvalidOperationException(
                    "Player Runtime должен принадлежать фракции Player.");
            }

            // Registration comes before _player is assigned, so a throw inside it leaves no player
            // bound.
            RegisterCombatTarget(runtime);

            _player = runtime;
        }

        public PlayerRuntime UnbindPlayer(EntityId playerId)
        {
            // An uninitialized id is reported as an argument error before the registry is
            // consulted.
            if (!playerId.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор игрока должен быть инициализирован.",
                    nameof(playerId));
            }

            if (_player == null)
            {
                throw new InvalidOperationException(
                    "Player Runtime текущей сцены не зарегистрирован.");
            }

            // The id must match the bound player. A different id throws, and the player stays
            // bound.
            if (_player.EntityId != playerId)
            {
                throw new InvalidOperationException(
                    "Player Runtime не соответствует " +
                    $"EntityId {playerId}.");
            }

            PlayerRuntime unbindingPlayer = _player;

            UnregisterCombatTarget(unbindingPlayer);

            _player = null;

            return unbindingPlayer;
        }

        public EnemyRuntime UnbindEnemy(EntityId enemyId)
        {
            if (!enemyId.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор врага должен быть инициализирован.",
                    nameof(enemyId));
            }

            // The list index and the dictionary lookup are taken separately so that a disagreement
            // between them shows up. For example, an id found in the list but missing from the
            // dictionary throws the inconsistency error, not the not-registered error.
            int registeredEnemyIndex =
                FindEnemyIndex(enemyId);

            if (!_enemiesById.TryGetValue(
                    enemyId,
                    out EnemyRuntime unbindingEnemy))
            {
                if (registeredEnemyIndex >= 0)
                {
                    throw new InvalidOperationException(
                        "Коллекции Enemy Runtime находятся " +
                        "в несогласованном состоянии.");
                }

                throw new InvalidOperationException(
                    $"Enemy Runtime для EntityId {enemyId} " +
                    "не зарегистрирован.");
            }

            // The list and the dictionary must point at the same instance. Reference comparison
            // catches two different runtimes sharing one id.
            if (registeredEnemyIndex < 0 ||
                !ReferenceEquals(
                    _enemies[registeredEnemyIndex],
                    unbindingEnemy))
            {
                throw new InvalidOperationException(
                    "Коллекции Enemy Runtime находятся " +
                    "в несогласованном состоянии.");
            }

            // The combat target entries are removed first. If that step throws, the enemy list and
            // dictionary are still intact.
            UnregisterCombatTarget(unbindingEnemy);

            _enemies.RemoveAt(registeredEnemyIndex);
            _enemiesById.Remove(enemyId);

            return unbindingEnemy;
        }

        public void BindEnemy(EnemyRuntime runtime)
        {
            EnsureInitializedRuntime(runtime, nameof(runtime));

            EntityId entityId = runtime.EntityId;

            // Rejects reuse of the player's id. A duplicate enemy id is caught by the next check.
            if (_player != null &&
                _player.EntityId == entityId)
            {
                throw new InvalidOperationException(
                    $"EntityId {entityId} уже связан " +
                    "с Player Runtime.");
            }

            if (_enemiesById.ContainsKey(entityId))
            {
                throw new InvalidOperationException(
                    "Enemy Runtime для EntityId " +
                    $"{entityId} уже зарегистрирован.");
            }

            if (runtime.Faction != Gameplay.Combat.CreatureFaction.Enemy)
            {
                throw new InvalidOperationException(
                    "Enemy Runtime должен принадлежать фракции Enemy.");
            }

            // Registering first means the enemy collections are filled only after both combat
            // target dictionaries have accepted the runtime.
            RegisterCombatTarget(runtime);

            _enemiesById.Add(entityId, runtime);
            _enemies.Add(runtime);
        }

        public bool TryGetEnemy(
            EntityId enemyId,
            out EnemyRuntime runtime)
        {
            return _enemiesById.TryGetValue(
                enemyId,
                out runtime);
        }

        /// <summary>
        /// Only for Neutral targets. A player or enemy passed here throws and must use BindPlayer
        /// or BindEnemy.
        /// </summary>
        public void BindCombatTarget(
            ICombatTargetRuntime2D runtime)
        {
            EnsureStandaloneCombatTarget(
                runtime,
                nameof(runtime));

            RegisterCombatTarget(runtime);
        }

        public ICombatTargetRuntime2D UnbindCombatTarget(
            EntityId entityId)
        {
            if (!entityId.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор combat target должен быть инициализирован.",
                    nameof(entityId));
            }

            if (!_combatTargetsById.TryGetValue(
                    entityId,
                    out ICombatTargetRuntime2D runtime))
            {
                throw new InvalidOperationException(
                    "Combat target runtime для EntityId " +
                    $"{entityId} не зарегистрирован.");
            }

            // Typed runtimes are refused here, so the player field and enemy collections cannot
            // fall out of step with the combat target dictionaries.
            if (runtime is PlayerRuntime ||
                runtime is EnemyRuntime)
            {
                throw new InvalidOperationException(
                    "Player и Enemy Runtime должны сниматься " +
                    "через типизированный API.");
            }

            UnregisterCombatTarget(runtime);

            return runtime;
        }

        public bool TryGetCombatTarget(
            EntityId entityId,
            out ICombatTargetRuntime2D runtime)
        {
            return _combatTargetsById.TryGetValue(
                entityId,
                out runtime);
        }

        /// <summary>
        /// A null rigidbody returns false with runtime set to null, instead of reaching the
        /// dictionary, which throws on a null key.
        /// </summary>
        public bool TryGetCombatTarget(
            Rigidbody2D rigidbody,
            out ICombatTargetRuntime2D runtime)
        {
            runtime = null;

            if (rigidbody == null)
            {
                return false;
            }

            return _combatTargetsByRigidbody.TryGetValue(
                rigidbody,
                out runtime);
        }

        /// <summary>
        /// Linear scan over the enemy list, costing time in proportion to the enemy count. Returns
        /// -1 when no enemy has the id.
        /// </summary>
        private int FindEnemyIndex(EntityId enemyId)
        {
            for (int index = 0; index < _enemies.Count; index++)
            {
                if (_enemies[index].EntityId == enemyId)
                {
                    return index;
                }
            }

            return -1;
        }

        private void RegisterCombatTarget(
            ICombatTargetRuntime2D runtime)
        {
            EnsureInitializedCombatTarget(
                runtime,
                nameof(runtime));

            EntityId entityId = runtime.EntityId;

            Rigidbody2D rigidbody =
                runtime.Rigidbody;

            // Both keys are checked before either Add, so a rejected runtime never leaves an entry
            // in only one dictionary.
            if (_combatTargetsById.ContainsKey(
                    entityId))
            {
                throw new InvalidOperationException(
                    "Combat target runtime для EntityId " +
                    $"{entityId} уже зарегистрирован.");
            }

            if (_combatTargetsByRigidbody.ContainsKey(
                    rigidbody))
            {
                throw new InvalidOperationException(
                    "Rigidbody2D уже связан с другим combat target runtime.");
            }

            _combatTargetsById.Add(
                entityId,
                runtime);

            _combatTargetsByRigidbody.Add(
                rigidbody,
                runtime);
        }

        private void UnregisterCombatTarget(
            ICombatTargetRuntime2D runtime)
        {
            if (runtime == null)
            {
                throw new ArgumentNullException(
                    nameof(runtime));
            }

            EntityId entityId = runtime.EntityId;

            Rigidbody2D rigidbody =
                runtime.Rigidbody;

            // The entry must be this exact instance. Another runtime stored under the same id
            // counts as an inconsistency, not as a match.
            if (!_combatTargetsById.TryGetValue(
                    entityId,
                    out ICombatTargetRuntime2D registeredRuntime) ||
                !ReferenceEquals(
                    registeredRuntime,
                    runtime))
            {
                throw new InvalidOperationException(
                    "Combat target registry по EntityId находится " +
                    "в несогласованном состоянии.");
            }

            // The rigidbody is read from the runtime again, so it must still be the body it had at
            // registration or the lookup fails and this throws.
            if (rigidbody == null ||
                !_combatTargetsByRigidbody.TryGetValue(
                    rigidbody,
                    out ICombatTargetRuntime2D rigidbodyRuntime) ||
                !ReferenceEquals(
                    rigidbodyRuntime,
                    runtime))
            {
                throw new InvalidOperationException(
                    "Combat target registry по Rigidbody2D находится " +
                    "в несогласованном состоянии.");
            }

            _combatTargetsById.Remove(entityId);
            _combatTargetsByRigidbody.Remove(rigidbody);
        }

        /// <summary>
        /// A standalone target must pass the common checks, must not be a PlayerRuntime or
        /// EnemyRuntime, and must belong to the Neutral faction.
        /// </summary>
        private static void EnsureStandaloneCombatTarget(
            ICombatTargetRuntime2D runtime,
            string parameterName)
        {
            EnsureInitializedCombatTarget(
                runtime,
                parameterName);

            if (runtime is PlayerRuntime ||
                runtime is EnemyRuntime)
            {
                throw new InvalidOperationException(
                    "Player и Enemy Runtime должны " +
                    "регистрироваться через типизированный API.");
            }

            if (runtime.Faction !=
                Gameplay.Combat.CreatureFaction.Neutral)
            {
                throw new InvalidOperationException(
                    "Самостоятельный combat target runtime должен " +
                    "принадлежать фракции Neutral.");
            }
        }

        private static void EnsureInitializedRuntime(
            PhysicsEntityRuntime runtime,
            string parameterName)
        {
            if (runtime == null)
            {
                throw new ArgumentNullException(
                    parameterName);
            }

            if (!runtime.IsInitialized)
            {
                throw new InvalidOperationException(
                    $"{runtime.GetType().Name} должен быть инициализирован до " +
                    "регистрации в runtime bindings.");
            }
        }

        private static void EnsureInitializedCombatTarget(
            ICombatTargetRuntime2D runtime,
            string parameterName)
        {
            if (runtime == null)
            {
                throw new ArgumentNullException(
                    parameterName);
            }

            if (!runtime.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Combat target runtime должен быть инициализирован до " +
                    "регистрации.");
            }

            if (!runtime.EntityId.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Combat target runtime содержит " +
                    "неинициализированный EntityId.");
            }

            if (runtime.Rigidbody == null)
            {
                throw new InvalidOperationException(
                    "Combat target runtime должен содержать Rigidbody2D.");
            }

            // Rejects faction values cast from numbers that are not declared members of the enum.
            if (!Enum.IsDefined(
                    typeof(Gameplay.Combat.CreatureFaction),
                    runtime.Faction))
            {
                throw new InvalidOperationException(
                    "Combat target runtime содержит неизвестную " +
                    "игровую фракцию.");
            }
        }
    }
}
