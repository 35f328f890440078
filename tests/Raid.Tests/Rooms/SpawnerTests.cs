/*
 * The player and enemy spawners are built on fresh GameObjects, given archetype assets assembled
 * in code, and initialized with the services of a RuntimeTestKit. Each test then spawns and
 * despawns, checking that the world, the bindings and, for enemies, the pool agree at every step.
 * WithPresentation hangs the presentation hierarchy the spawners require under a prefab.
 * Engine.Frame is called wherever destroyed objects have to disappear before the last check.
 */
using System;
using System.Collections.Generic;
using Raid.Application.Audio;
using Raid.Content.Compilation.Gameplay;
using Raid.Content.Gameplay.BloodCrystals;
using Raid.Content.Gameplay.Definitions;
using Raid.Content.Gameplay.Effects;
using Raid.Gameplay.Authoring.Archetypes;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Effects;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.MetaProgression;
using Raid.Gameplay.Player;
using Raid.Gameplay.RunProgression;
using Raid.Gameplay.Spawning;
using Raid.Gameplay.Stats;
using Raid.Gameplay.Unity.Audio;
using Raid.Gameplay.Unity.Presentation;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Unity.Spawning;
using Raid.Gameplay.Unity.Weapons.PlayerRanged;
using Raid.Gameplay.Weapons;
using Raid.Gameplay.Weapons.PlayerRanged;
using Raid.Tests.Content;
using Raid.Tests.Runtime;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static Raid.Tests.Runtime.RuntimeTestKit;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Tests.Rooms
{
    /// <summary>
    /// The room spawners as the spawn orchestrators drive them, with no physics running: the player
    /// spawned from its archetype content and despawned, enemies placed, owned and pooled.
    /// </summary>
    [Collection(EngineCollection.Name)]
    public sealed class SpawnerTests
    {
        /// <summary>
        /// The GUID of the blood effect. The player test expects the spawned player's crystal
        /// pickup effect to carry this id.
        /// </summary>
        private const string BloodId = "6f1d7a52-8c1e-4d5b-9a43-2b7c0e9f1a11";

        [Fact]
        public void PlayerSpawnerSpawnsThePlayerFromItsContentAndDespawnsIt()
        {
            // The kit starts with no player, so the spawner has one to create.
            var kit = new RuntimeTestKit(withPlayer: false);
            PlayerSpawner spawner = InitializedPlayerSpawner(kit, WithPresentation(PlayerPrefab(kit.Bullet)));

            PlayerRuntime player = spawner.Spawn(CreatureProgressionModifierSources.Empty);

            // The spawned runtime must be the one bound, and the world must hold a definition
            // built from the archetype's content.
            Assert.Same(player, kit.Bindings.Player);
            Assert.True(kit.World.TryGetPlayerDefinition(out PlayerDefinition definition));
            // The content's blood crystal pickup effect, resolved through the effect catalog.
            Assert.Equal(
                new CreatureEffectId(new Guid(BloodId)),
                definition.RangedWeapon.BloodCrystalProfile.EffectGrant.EffectDefinition.Id);
            // The presentation root added by WithPresentation must be initialized by the spawn.
            Assert.True(EntityPresentationRoot.GetRequired(player).IsInitialized);

            // Despawn clears the world and the bindings at once; the GameObject itself only goes
            // after the next frame.
            spawner.Despawn();

            Assert.False(kit.World.HasPlayer);
            Assert.False(kit.Bindings.HasPlayer);
            Engine.Frame();
            // Unity's overloaded equality makes a destroyed object compare equal to null, which is
            // how the test sees that the instance was destroyed.
            Assert.True(player == null);
        }

        [Fact]
        public void EnemySpawnerPlacesAnEnemyAwayFromThePlayerAndReservedPositionsAndPoolsItOnDespawn()
        {
            var kit = new RuntimeTestKit();
            // The pool is built on the kit's runtime root, the same root the rollback test
            // searches at the end.
            var pool = new EnemyRuntimePool(kit.RuntimeRoot);
            EnemyRuntime prefab = WithPresentation(MeleeEnemyPrefab());
            // A spawn area of zero size: every candidate is the spawner's own position.
            var spot = new Vector3(5f, 0f, 0f);
            EnemySpawner spawner = InitializedEnemySpawner(kit, pool, prefab, spot);
            // The first probe passes the spot plus one unit up as the player position. That is 1
            // away, under the minimum of 3, so it fails even with no reserved positions. The next
            // two probes use the kit's player and differ only in how far the reserved position
            // lies from the spot: 0.5 is refused and 2 is accepted.
            Vector3 player = kit.Player.transform.position;

            // Refused within the minimum distances (3 from the player, 1 from a reserved position).
            Assert.False(spawner.TrySpawn(spot + Vector3.up, new List<Vector3>(), out _));
            Assert.False(spawner.TrySpawn(player, new List<Vector3> { spot + 0.5f * Vector3.up }, out _));
            Assert.True(spawner.TrySpawn(player, new List<Vector3> { spot + 2f * Vector3.up }, out EnemyRuntime enemy));

            EntityId id = enemy.EntityId;
            // With no spawn area, the enemy lands exactly on the spawner's position.
            Assert.Equal(spot, enemy.transform.position);
            // Spawning registers the id with the spawner, the world and the bindings together.
            Assert.True(spawner.Owns(id));
            Assert.True(kit.World.TryGetEnemyState(id, out _));
            Assert.Same(enemy, kit.Bindings.Enemies[0]);

            // Despawn returns the instance to the pool instead of destroying it. Ownership, world
            // and bindings all drop to zero while the pool reports one instance available.
            spawner.Despawn(id);

            Assert.False(spawner.Owns(id));
            Assert.Equal(0, kit.World.EnemyCount);
            Assert.Equal(0, kit.Bindings.EnemyCount);
            Assert.Equal(1, pool.GetAvailableCount(prefab));
            // The pool hands back the same instance, with the kit's player position that passed
            // before and an empty reserved list.
            Assert.True(spawner.TrySpawn(player, new List<Vector3>(), out EnemyRuntime reused));
            Assert.Same(enemy, reused);
        }

        [Fact]
        public void SpawnFailingPartWayIsRolledBackLeavingNothingBound()
        {
            var kit = new RuntimeTestKit(withPlayer: false);
            var pool = new EnemyRuntimePool(kit.RuntimeRoot);
            PlayerRuntime playerPrefab = WithPresentation(PlayerPrefab(kit.Bullet));
            EnemyRuntime enemyPrefab = WithPresentation(MeleeEnemyPrefab());
            PlayerSpawner playerSpawner = InitializedPlayerSpawner(kit, playerPrefab);
            EnemySpawner enemySpawner = InitializedEnemySpawner(kit, pool, enemyPrefab, new Vector3(5f, 0f, 0f));

            // Prefabs broken after the spawners checked them: the player instance fails once it is
            // in the world and bound, the enemy instance once it is in the world.
            Engine.SetSerializedField(playerPrefab.GetComponentInChildren<PlayerRangedWeaponRuntime2D>(), "_projectilePrefab", null);
            Engine.SetSerializedField(enemyPrefab, "_runtimeController", null);

            // Both spawns throw. The checks below require every step done before the failure to be
            // undone.
            Assert.ThrowsAny<Exception>(() => playerSpawner.Spawn(CreatureProgressionModifierSources.Empty));
            Assert.ThrowsAny<Exception>(() => enemySpawner.TrySpawn(Vector3.zero, new List<Vector3>(), out _));

            // Neither the world, the bindings nor the player spawner keep the player, and the pool
            // owns no instance.
            Assert.False(kit.World.HasPlayer);
            Assert.False(kit.Bindings.HasPlayer);
            Assert.False(playerSpawner.HasSpawnedPlayer);
            Assert.Equal(0, kit.World.EnemyCount);
            Assert.Equal(0, kit.Bindings.EnemyCount);
            Assert.Equal(0, pool.OwnedCount);
            // The frame lets destroyed instances go. Passing true searches inactive objects too,
            // so an instance left behind disabled would also fail the check.
            Engine.Frame();
            Assert.Empty(kit.RuntimeRoot.GetComponentsInChildren<PhysicsEntityRuntime>(true));
        }

        /// <summary>
        /// A player spawner initialized as PlayerSpawnOrchestrator initializes it, its archetype
        /// holding the default player content with a blood crystal profile from the effect catalog.
        /// </summary>
        private static PlayerSpawner InitializedPlayerSpawner(RuntimeTestKit kit, PlayerRuntime prefab)
        {
            // SetSerializedField returns the object it changed, so the effect asset with 100
            // maximum stacks feeds both the catalog and the archetype.
            CreatureEffectDefinitionSO blood = Engine.SetSerializedField(ContentCatalogTests.Effect(BloodId), "_maximumStacks", 100);
            CreatureEffectCatalog effects = CreatureEffectCatalogCompiler.Compile(
                ContentCatalogTests.Catalog<CreatureEffectCatalogSO>("_effects", blood));
            PlayerArchetypeSO archetype = Archetype(prefab, blood);
            // The card catalog is empty, so the ranged, dash and attack rules built from it have
            // no cards to draw on.
            RunCardCatalog cards = new RunCardCatalog(Array.Empty<RunCardDefinition>());
            var progression = new PlayerRunProgressionState(cards);

            PlayerSpawner spawner = Add<PlayerSpawner>(new GameObject("PlayerSpawner"), ("_archetype", archetype));
            // The ranged, dash and attack rules all read the same progression state and card
            // catalog, and the ranged rules also read the effect catalog compiled above.
            spawner.Initialize(
                kit.World,
                kit.Bindings,
                kit.RuntimeRoot,
                kit.Input,
                PreservedPlayerAimSource.Instance,
                kit.Runner.RuntimeInputs,
                kit.Projectiles,
                kit.HomingProjectiles,
                kit.Explosives,
                new EntityPresentationDependencies(kit.Sounds),
                effects,
                new PlayerRangedRunCardRules(progression, cards, effects),
                new PlayerDashRunCardRules(progression, cards),
                new PlayerAttackRunCardRules(progression, cards, new PlayerWeaponMetaProgressionRules()));
            return spawner;
        }

        /// <summary>The player archetype: the prefab and the default player content, the given blood effect its crystal pickup.</summary>
        internal static PlayerArchetypeSO Archetype(PlayerRuntime prefab, CreatureEffectDefinitionSO blood)
        {
            // The default player content is kept, except that its ranged weapon's blood crystal
            // profile is replaced by crystal settings whose pickup effect is the given blood
            // effect.
            var content = ScriptableObject.CreateInstance<PlayerDefinitionSO>();
            Engine.SetSerializedField(
                content.RangedWeapon,
                "_bloodCrystalProfile",
                Engine.SetSerializedField(ScriptableObject.CreateInstance<BloodCrystalSettingsSO>(), "_pickupEffect", blood));
            // The archetype pairs the prefab with that content.
            var archetype = ScriptableObject.CreateInstance<PlayerArchetypeSO>();
            Engine.SetSerializedField(archetype, "_prefab", prefab);
            Engine.SetSerializedField(archetype, "_definition", content);
            return archetype;
        }

        /// <summary>
        /// A melee enemy spawner initialized as EnemySpawnOrchestrator initializes it, with the
        /// scene refs' default placement attempts.
        /// </summary>
        private static EnemySpawner InitializedEnemySpawner(RuntimeTestKit kit, EnemyRuntimePool pool, EnemyRuntime prefab, Vector3 position)
        {
            EnemySpawner spawner = Add<EnemySpawner>(new GameObject("EnemySpawner"), ("_archetype", MeleeArchetype(prefab)));
            // In these tests the spawner's own position is where its zero-size spawn area puts
            // every enemy.
            spawner.transform.position = position;
            spawner.Initialize(
                kit.World,
                kit.Bindings,
                kit.Runner.RuntimeInputs,
                kit.Projectiles,
                kit.Explosives,
                kit.HomingProjectiles,
                pool,
                default,
                8,
                new EntityPresentationDependencies(kit.Sounds));
            return spawner;
        }

        /// <summary>A melee enemy archetype: the prefab with the default enemy and melee simulation content.</summary>
        internal static EnemyArchetypeSO MeleeArchetype(EnemyRuntime prefab)
        {
            // The kind is set to Melee alongside a melee simulation definition asset. Both
            // definition assets are created fresh and left at their serialized defaults.
            var archetype = ScriptableObject.CreateInstance<EnemyArchetypeSO>();
            Engine.SetSerializedField(archetype, "_simulationKind", EnemySimulationKind.Melee);
            Engine.SetSerializedField(archetype, "_prefab", prefab);
            Engine.SetSerializedField(archetype, "_definition", ScriptableObject.CreateInstance<EnemyDefinitionSO>());
            Engine.SetSerializedField(archetype, "_simulationDefinition", ScriptableObject.CreateInstance<EnemyMeleeSimulationDefinitionSO>());
            return archetype;
        }

        /// <summary>
        /// The presentation root a creature prefab carries: its sound emitter and sounds, world
        /// health bar, floating values, hit tween over a sprite, and the camera shake a player
        /// needs.
        /// </summary>
        internal static T WithPresentation<T>(T runtime) where T : PhysicsEntityRuntime
        {
            // Presentation and Sprite are separate children of the runtime; Health and Floating
            // hang under Presentation.
            GameObject root = Child(runtime.transform, "Presentation");
            SpriteRenderer sprite = Child(runtime.transform, "Sprite").AddComponent<SpriteRenderer>();
            // The sprite's material is created with the hit flash and invulnerability properties
            // named. The sprite is the one the tween presentation below drives.
            sprite.sharedMaterial = new Material("_HitFlashColor", "_HitFlashStrength", "_InvulnerabilityColor", "_InvulnerabilityStrength");
            GameObject health = Child(root.transform, "Health");
            Transform lag = Child(health.transform, "Lag").transform;
            Transform main = Child(health.transform, "Main").transform;
            GameObject floating = Child(root.transform, "Floating");
            // Each entry pairs a serialized field of the presentation root with the component
            // built for it. Most of those components have their own fields set the same way.
            var parts = new List<(string Field, object Value)>
            {
                ("_soundEmitter", root.AddComponent<EntitySoundEmitter>()),
                ("_creatureSounds", Add<CreatureSoundPresentation2D>(
                    root,
                    ("_attackCue", AudioCueId.PlayerPrimaryAttack),
                    ("_damageCue", AudioCueId.PlayerDamage),
                    ("_deathCue", AudioCueId.PlayerDeath),
                    ("_jumpCue", AudioCueId.PlayerJump),
                    ("_landingCue", AudioCueId.CreatureLanding),
                    ("_footstepCue", AudioCueId.PlayerFootstep),
                    ("_dashCue", AudioCueId.PlayerDash))),
                ("_worldHealth", Add<CreatureWorldHealthPresentation2D>(
                    health,
                    ("_background", health.AddComponent<SpriteRenderer>()),
                    ("_lagFillAnchor", lag),
                    ("_lagFill", Child(lag, "Fill").AddComponent<SpriteRenderer>()),
                    ("_mainFillAnchor", main),
                    ("_mainFill", Child(main, "Fill").AddComponent<SpriteRenderer>()))),
                ("_floatingValues", Add<CreatureFloatingValuePresentation2D>(
                    floating,
                    ("_spawnAnchor", floating.transform),
                    ("_pool", new[] { Child(floating.transform, "Text").AddComponent<TextMeshPro>() }))),
                ("_tweenVisual", Add<CreatureTweenVisualPresentation2D>(
                    root,
                    ("_sourceRenderers", new[] { sprite }),
                    ("_scaleTargets", new[] { sprite.transform }))),
            };
            // Only a player prefab also gets camera shake, driven through a Cinemachine impulse
            // source.
            if (runtime is PlayerRuntime)
            {
                parts.Add(("_playerCameraShake", Add<PlayerCameraShakePresentation2D>(
                    root,
                    ("_impulseSource", root.AddComponent<CinemachineImpulseSource>()))));
            }

            // The root is added last, so every component it references already exists when its
            // fields are set.
            Add<EntityPresentationRoot>(root, parts.ToArray());
            // The same runtime is returned, now carrying the presentation, so callers can wrap a
            // prefab inline.
            return runtime;
        }
    }
}
