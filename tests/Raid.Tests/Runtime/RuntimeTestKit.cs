/*
 * Builds in code the scene objects and wiring that runtime tests need. RecordingSoundService keeps
 * every cue it is asked to play. RuntimeTestKit resets the engine and creates the SceneWorld,
 * bindings, WorldRunner and four pools, initializing the pools with the runner's input sink. It
 * can also create a player. Its FixedTick runs the pools and runner in a fixed order, and
 * SpawnMeleeEnemy and PlaceBarrel add entities. The static helpers build GameObjects by setting
 * serialized fields by name, so those names must match the components' fields.
 */
using System.Collections.Generic;
using Raid.Application.Audio;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.Content.Gameplay.ExplosiveBarrels;
using Raid.Gameplay.Authoring.ExplosiveBarrels;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Enemies.Melee;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Unity;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.BloodCrystals;
using Raid.Gameplay.Unity.Audio;
using Raid.Gameplay.Unity.ExplosiveBarrels;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Unity.Spawning;
using Raid.Gameplay.Unity.Weapons.EnemyMelee;
using Raid.Gameplay.Unity.Weapons.PlayerRanged;
using Raid.Gameplay.Weapons.EnemyMelee;
using Raid.Gameplay.Weapons.PlayerRanged;
using Raid.Tests.Gameplay;
using Raid.Unity.Audio;
using UnityEngine;
using UnityEngine.StandIn;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Tests.Runtime
{
    /// <summary>
    /// Scene sound service that only records what was played where.
    /// </summary>
    internal sealed class RecordingSoundService : ISceneSoundService
    {
        /// <summary>
        /// Cues are kept in call order, from both one-shot and loop requests. Positions are not
        /// kept.
        /// </summary>
        public List<AudioCueId> Played { get; } = new List<AudioCueId>();

        public bool IsActive => true;

        public void Activate()
        {
        }

        /// <summary>
        /// Records the cue and reports success.
        /// </summary>
        public bool PlayAt(AudioCueId cueId, Vector3 worldPosition)
        {
            Played.Add(cueId);
            return true;
        }

        /// <summary>
        /// Records the cue but returns false with a null handle, so a caller sees no loop started.
        /// </summary>
        public bool TryPlayLoopAt(AudioCueId cueId, Vector3 worldPosition, out ISceneSoundLoopHandle loopHandle)
        {
            Played.Add(cueId);
            loopHandle = null;
            return false;
        }
    }

    /// <summary>
    /// A scene joined the way SceneOrchestrator and PlayerSpawner join it: SceneWorld, runtime
    /// bindings and WorldRunner, the projectile pools initialized with the runner's input sink, and
    /// a player instantiated from a prefab, created in the world from its spawn body, registered
    /// and its controllers bound (without withPlayer, none: a spawner places it). Input comes from
    /// the Unity gameplay input source.
    /// </summary>
    internal sealed class RuntimeTestKit
    {
        /// <summary>
        /// This is 0.02 s per step, or 50 steps per simulated second.
        /// </summary>
        public const float Step = 0.02f;

        /// <summary>
        /// A null rangedWeapon falls back to the blood ranged weapon. With withPlayer false, the
        /// constructor returns before the player is built, leaving Player null.
        /// </summary>
        public RuntimeTestKit(PlayerRangedWeaponDefinition? rangedWeapon = null, bool withPlayer = true)
        {
            // Property initializers such as World, Bindings, Sounds and Input run before this
            // line, so they exist before the reset. Input is only initialized after the reset,
            // further down.
            Engine.Reset();
            Runner = new WorldRunner(World, Bindings);
            RuntimeRoot = new GameObject("Runtime").transform;
            // Each pool gets its runtime root through a serialized field before Initialize is
            // called.
            Projectiles = Add<ProjectilePoolRuntime2D>(new GameObject("Projectiles"), ("_runtimeRoot", RuntimeRoot));
            HomingProjectiles = Add<HomingProjectilePoolRuntime2D>(new GameObject("Homing"), ("_runtimeRoot", RuntimeRoot));
            Explosives = Add<ExplosiveProjectilePoolRuntime2D>(new GameObject("Explosives"), ("_runtimeRoot", RuntimeRoot));
            Projectiles.Initialize(Runner.RuntimeInputs, Bindings, Sounds);
            HomingProjectiles.Initialize(Runner.RuntimeInputs, Bindings, Sounds);
            // The explosive pool is handed the regular projectile pool, so that pool must be built
            // first.
            Explosives.Initialize(Projectiles, Runner.RuntimeInputs, Bindings, Sounds);
            var crystals = new BloodCrystalRuntimeBinding();
            Engine.SetSerializedField(crystals, "_typeId", "blood");
            Engine.SetSerializedField(crystals, "_prefab", CrystalPrefab());
            BloodCrystals = Add<BloodCrystalPoolRuntime2D>(
                new GameObject("Crystals"),
                ("_runtimeRoot", RuntimeRoot),
                ("_bindings", new[] { crystals }));
            // The crystal pool receives only the input sink, with no bindings or sounds.
            BloodCrystals.Initialize(Runner.RuntimeInputs);
            Input.Initialize();

            // Bullet is set before the withPlayer check, so pool tests can rent it whether or not
            // a player exists.
            GameObject bullet = Engine.CreateAsset("Bullet");
            Bullet = bullet.AddComponent<ProjectileRuntime2D>();
            if (!withPlayer)
            {
                return;
            }

            // The player is instantiated at the origin under RuntimeRoot.
            Player = Object.Instantiate(PlayerPrefab(Bullet), Vector3.zero, Quaternion.identity, RuntimeRoot);
            PlayerDefinition definition = GameplayTestKit.Player(rangedWeapon ?? GameplayTestKit.BloodRangedWeapon());
            // PrepareForSpawn supplies the body that World.CreatePlayer builds the entity from.
            // The player is then initialized with the result, registered in the bindings, and
            // finally has its controllers bound with the runner's sink and the three projectile
            // pools.
            Player.Initialize(World.CreatePlayer(definition, Player.PrepareForSpawn(), Input));
            Bindings.BindPlayer(Player);
            Player.BindRuntimeControllers(Runner.RuntimeInputs, Bindings, Projectiles, HomingProjectiles, Explosives);
        }

        public SceneWorld World { get; } = new SceneWorld();
        public GameplayRuntimeBindings Bindings { get; } = new GameplayRuntimeBindings();
        public WorldRunner Runner { get; }
        public RecordingSoundService Sounds { get; } = new RecordingSoundService();
        public UnityGameplayInputSource Input { get; } = new UnityGameplayInputSource(new GameFreeze(), new InputGate());
        public Transform RuntimeRoot { get; }
        public ProjectilePoolRuntime2D Projectiles { get; }
        public HomingProjectilePoolRuntime2D HomingProjectiles { get; }
        public ExplosiveProjectilePoolRuntime2D Explosives { get; }
        public BloodCrystalPoolRuntime2D BloodCrystals { get; }
        public ProjectileRuntime2D Bullet { get; }
        public PlayerRuntime Player { get; }

        /// <summary>
        /// Created on the first SpawnMeleeEnemy call and reused after that, so kits without enemies
        /// never build it.
        /// </summary>
        private EnemyRuntimePool _enemies;

        /// <summary>
        /// The fixed step SceneOrchestrator runs: projectiles, the world runner, explosives, then
        /// the blood crystals from the scene frame.
        /// </summary>
        public void FixedTick()
        {
            Projectiles.FixedTick(Step);
            HomingProjectiles.FixedTick(Step);
            Runner.FixedTick(Step);
            Explosives.FixedTick(Step);
            // Runs last, reading World.SceneSimulationFrame after Runner.FixedTick, so it sees the
            // frame of the step just run.
            BloodCrystals.ApplySimulationFrame(World.SceneSimulationFrame);
        }

        /// <summary>
        /// A melee enemy rented from the enemy pool and spawned the way the enemy spawner does:
        /// prepared, created in the world from its body, initialized, registered and its
        /// controller bound.
        /// </summary>
        public EnemyRuntime SpawnMeleeEnemy(Vector3 position)
        {
            // The same simulation instance goes both to the world entity and to the controller
            // binding.
            var simulation = new EnemyMeleeSimulationDefinition(
                EnemyMeleeAiDefinition.Default,
                new EnemyMeleeWeaponDefinition(9f, 0.1f, 0.1f, 0.2f, EnemyMeleeSweepDefinition.Default, 5f, 30f, 0.2f));
            EnemyDefinition definition = GameplayTestKit.Enemy();
            // The enemy is rented at the given position from the lazily created pool.
            EnemyRuntime enemy = (_enemies ??= new EnemyRuntimePool(RuntimeRoot)).Rent(MeleeEnemyPrefab(), position, Quaternion.identity);
            // World creation needs the body from PrepareForSpawn. The id it returns is used to
            // initialize the enemy, which is then registered and has its controller bound.
            EntityId id = World.CreateEnemy(EnemyEntityBuilder.Create(definition, simulation), enemy.PrepareForSpawn());
            enemy.Initialize(id, definition.ContactAttack, Runner.RuntimeInputs);
            Bindings.BindEnemy(enemy);
            enemy.BindRuntimeController(Runner.RuntimeInputs, Bindings, Projectiles, Explosives, HomingProjectiles, simulation);
            return enemy;
        }

        /// <summary>
        /// An explosive barrel placed in the scene and bound the way SceneGameplayObjectCoordinator
        /// binds scene objects: its sound emitter initialized, then the barrel bound to the world.
        /// </summary>
        public ExplosiveBarrelRuntime2D PlaceBarrel(Vector3 position)
        {
            // The asset acts as a prefab; the barrel used by tests is the instance made from it.
            GameObject root = Engine.CreateAsset("Barrel");
            root.layer = LayerMask.NameToLayer("DamageableObject");
            // Settings are a fresh default instance, so the barrel runs on default values.
            var settings = ScriptableObject.CreateInstance<ExplosiveBarrelSettingsSO>();
            ExplosiveProjectilePresentation2D presentation = root.AddComponent<ExplosiveProjectilePresentation2D>();
            // Each part gets its field names by suffixing the part name; for example, "_bomb" sets
            // "_bombVisual" and "_bombRenderer".
            foreach (string part in new[] { "_bomb", "_radius", "_detonationFlash", "_detonationShockwave" })
            {
                GameObject visual = Child(root.transform, part);
                Engine.SetSerializedField(presentation, part + "Visual", visual.transform);
                Engine.SetSerializedField(presentation, part + "Renderer", Add<SpriteRenderer>(visual, ("_sprite", new Sprite())));
            }

            Engine.SetSerializedField(presentation, "_detonationVisual", Child(root.transform, "Detonation").transform);
            Add<ExplosiveBarrelRuntime2D>(
                root,
                ("_definitionProvider", Add<ExplosiveBarrelAuthoring>(root, ("_settings", settings))),
                ("_rigidbody", root.AddComponent<Rigidbody2D>()),
                ("_rootCollider", root.AddComponent<CircleCollider2D>()),
                ("_presentation", presentation),
                ("_soundEmitter", Child(root.transform, "Sound").AddComponent<EntitySoundEmitter>()));

            // The instance has no parent, so it does not sit under RuntimeRoot.
            ExplosiveBarrelRuntime2D barrel = Object.Instantiate(root, position, Quaternion.identity, null)
                .GetComponent<ExplosiveBarrelRuntime2D>();
            // The emitter is initialized with the kit's recording service before the barrel is
            // bound to the world, so detonation cues land in Sounds.
            barrel.SoundEmitter.Initialize(Sounds, barrel.transform);
            barrel.BindSceneWorld(World, Bindings, Runner.RuntimeInputs);
            return barrel;
        }

        /// <summary>
        /// Adds the component, then sets each named field on it in the order given.
        /// </summary>
        public static T Add<T>(GameObject owner, params (string Field, object Value)[] fields) where T : Component
        {
            T component = owner.AddComponent<T>();
            foreach ((string field, object value) in fields)
            {
                Engine.SetSerializedField(component, field, value);
            }

            return component;
        }

        public static GameObject Child(Transform parent, string name)
        {
            var child = new GameObject(name);
            // With worldPositionStays false, the child keeps its default local transform and so
            // sits exactly at its parent.
            child.transform.SetParent(parent, false);
            return child;
        }

        /// <summary>
        /// A body with its rigidbody, root collider and anchors (target point, facing root, weapon
        /// mount), as creature prefabs carry them.
        /// </summary>
        public static T Creature<T>(GameObject root, params (string Field, object Value)[] fields) where T : PhysicsEntityRuntime
        {
            // Rotation is frozen so the body stays upright.
            Rigidbody2D body = Add<Rigidbody2D>(root, ("_constraints", RigidbodyConstraints2D.FreezeRotation));
            CapsuleCollider2D collider = root.AddComponent<CapsuleCollider2D>();
            // The weapon mount is a child of the facing root, so flipping the facing scale also
            // flips the weapon.
            Transform facing = Child(root.transform, "Facing").transform;
            CreatureAnchors2D anchors = Add<CreatureAnchors2D>(
                root,
                ("_targetPoint", Child(root.transform, "Target").transform),
                ("_facingRoot", facing),
                ("_weaponMount", Child(facing, "WeaponMount").transform));
            // Extra fields are set after these three, so a caller's entry for the same field name
            // is set last.
            T runtime = Add<T>(root, ("_rigidbody", body), ("_rootCollider", collider), ("_anchors", anchors));
            foreach ((string field, object value) in fields)
            {
                Engine.SetSerializedField(runtime, field, value);
            }

            return runtime;
        }

        internal static BloodCrystalRuntime2D CrystalPrefab()
        {
            GameObject root = Engine.CreateAsset("Crystal");
            Rigidbody2D body = root.AddComponent<Rigidbody2D>();
            // There are two circle colliders: a solid one for the world and a trigger for pickup.
            CircleCollider2D solid = root.AddComponent<CircleCollider2D>();
            CircleCollider2D trigger = root.AddComponent<CircleCollider2D>();
            trigger.isTrigger = true;
            return Add<BloodCrystalRuntime2D>(
                root,
                ("_rigidbody", body),
                ("_worldCollider", solid),
                ("_pickupTrigger", trigger),
                ("_spriteRenderer", Add<SpriteRenderer>(root, ("_sprite", new Sprite()))),
                ("_pickupTargetLayers", (LayerMask)(1 << LayerMask.NameToLayer("Player") | 1 << LayerMask.NameToLayer("PlayerDash"))));
        }

        internal static EnemyRuntime MeleeEnemyPrefab()
        {
            GameObject root = Engine.CreateAsset("Enemy");
            EnemyRuntime enemy = Creature<EnemyRuntime>(root);
            // The melee weapon hangs under the weapon mount, with its blade sprite on a child.
            GameObject weapon = Child(enemy.Anchors.WeaponMount, "Melee");
            GameObject blade = Child(weapon.transform, "Blade");
            SpriteRenderer sprite = Add<SpriteRenderer>(blade, ("_sprite", new Sprite()));
            EnemyMeleeWeaponVisual2D visual = Add<EnemyMeleeWeaponVisual2D>(blade, ("_spriteRenderer", sprite));
            // The enemy's single runtime controller is the melee weapon component on the weapon
            // object.
            Engine.SetSerializedField(enemy, "_runtimeController", Add<EnemyMeleeWeaponRuntime2D>(weapon, ("_visual", visual)));
            return enemy;
        }

        internal static PlayerRuntime PlayerPrefab(ProjectileRuntime2D bullet)
        {
            GameObject root = Engine.CreateAsset("Player");
            // The weapon object is created first and then parented under the player's mount
            // without keeping its world position.
            GameObject weapon = new GameObject("Ranged");
            PlayerRuntime player = Creature<PlayerRuntime>(root);
            weapon.transform.SetParent(player.Anchors.WeaponMount, false);
            PlayerRangedWeaponRuntime2D ranged = Add<PlayerRangedWeaponRuntime2D>(
                weapon,
                ("_projectilePrefab", bullet));
            // The player carries one runtime controller: a ranged weapon that fires the given
            // bullet prefab.
            Engine.SetSerializedField(player, "_runtimeControllers", new PlayerRuntimeController2D[] { ranged });
            return player;
        }
    }
}
