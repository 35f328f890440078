/*
 * Tests UnitySceneBackend against a catalog built in code with one application scene and one
 * gameplay room. The app scene is loaded through SceneManager first. The backend must then name
 * the active scene by its catalog id, load a cataloged room additively inside the run parent
 * context, and report an uncataloged id as SceneNotFound.
 */
using System;
using System.Threading;
using Raid.Application.SceneFlow;
using Raid.Unity.SceneFlow;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;

namespace Raid.Tests.Unity
{
    [Collection(EngineCollection.Name)]
    public sealed class SceneBackendTests
    {
        private const string AppPath = "Assets/Scenes/App.unity";
        private const string RoomPath = "Assets/Scenes/Room.unity";

        [Fact]
        public void TheActiveAppSceneIsKnownByItsPathAndARoomLoadsUnderItsRunParent()
        {
            // Reset clears engine state left by other tests in the collection, because no
            // UiTestKit does it here.
            Engine.Reset();
            SceneCatalogSO catalog = CreateCatalog();
            var parent = new ParentContext();
            var backend = new UnitySceneBackend(parent, new UnitySceneRegistry(catalog), catalog);
            SceneManager.LoadSceneAsync(AppPath, LoadSceneMode.Single);
            Engine.Frame();

            Assert.True(backend.TryGetActiveScene(out SceneHandle app));
            var loaded = Engine.Wait(backend.LoadAdditiveAsync(
                new SceneId("forest.room"), RunSceneParent.CandidateRun, new SceneTransitionId(1), CancellationToken.None));
            // forest.cave is not in the catalog, so this load fails with an error instead of
            // loading a scene.
            var unknown = Engine.Wait(backend.LoadAdditiveAsync(
                new SceneId("forest.cave"), RunSceneParent.CandidateRun, new SceneTransitionId(2), CancellationToken.None));

            Assert.Equal(catalog.ApplicationSceneId, app.SceneId);
            Assert.Equal(new SceneId("forest.room"), loaded.Value.SceneId);
            Assert.Equal(RunSceneParent.CandidateRun, parent.Entered);
            // Entered records the parent passed to TryEnter, and Left records that the returned
            // context was disposed. So the room load both entered and left the run parent.
            Assert.True(parent.Left);
            Assert.Equal(SceneOperationError.SceneNotFound, unknown.Error);
            Assert.True(catalog.IsGameplayScene(loaded.Value.SceneId));
        }

        private static SceneCatalogSO CreateCatalog()
        {
            var catalog = ScriptableObject.CreateInstance<SceneCatalogSO>();
            // The entries are written straight into the private serialized field, and
            // ValidateConfiguration then runs the catalog's own checks on them.
            Engine.SetSerializedField(catalog, "_entries", new[]
            {
                Entry("app", AppPath, SceneKind.Application),
                Entry("forest.room", RoomPath, SceneKind.Gameplay)
            });
            catalog.ValidateConfiguration();
            return catalog;
        }

        internal static SceneCatalogEntry Entry(string sceneId, string path, SceneKind kind)
        {
            var entry = new SceneCatalogEntry();
            Engine.SetSerializedField(entry, "_sceneId", sceneId);
            Engine.SetSerializedField(entry, "_scenePath", path);
            return Engine.SetSerializedField(entry, "_kind", kind);
        }

        private sealed class ParentContext : ISceneScopeParentContext, IDisposable
        {
            public RunSceneParent? Entered { get; private set; }

            public bool Left { get; private set; }

            /// <summary>
            /// Always succeeds and hands back itself, so disposing the parent context sets Left.
            /// </summary>
            public bool TryEnter(RunSceneParent runParent, out IDisposable parentContext)
            {
                Entered = runParent;
                parentContext = this;
                return true;
            }

            public void Dispose() => Left = true;
        }
    }
}
