using System.Linq;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // Runs after the "Game" collection: base batching cannot be undone in a running world.
    [CollectionDefinition("Game, base batched")]
    public class BaseBatchedCollection : ICollectionFixture<GameFixture> { }

    // The base's stationary pieces are merged by static batching, each renderer keeping its
    // property block, parent and collider; pieces with behaviour stay apart; groups that do not fit
    // in what is left of "Base Batch Vertex Budget" are not merged.
    [Collection("Game, base batched")]
    public class BaseRendererBatchingTests
    {
        private readonly GameFixture _game;
        public BaseRendererBatchingTests(GameFixture game) { _game = game; }

        private static MeshRenderer[] BigPair(Vector3 at)
        {
            var mesh = new Mesh { vertices = new Vector3[20000], triangles = new[] { 0, 1, 2 } };
            return new[] { 0f, 2f }.Select(dx =>
            {
                GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), StandInGame.Ground(at + Vector3.right * dx), Quaternion.identity);
                go.GetComponentInChildren<MeshFilter>().sharedMesh = mesh;
                return go.GetComponentInChildren<MeshRenderer>();
            }).ToArray();
        }

        [Fact]
        public void BasePiecesAreMergedInPlaceWithinTheVertexBudget()
        {
            _game.EnterWorld();
            StandInWorld world = WorldPause.AtBase();
            GameFixture.WithSettingsRestored(() =>
            {
                LargeSceneConfig.BaseBatchVertexBudget.Value = 60000;
                var pieces = Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).Where(w => Vector3.Distance(w.transform.position, world.m_base) < 5f).ToList();
                MeshRenderer Model(string name) => pieces.First(w => w.name.StartsWith(name)).GetComponentInChildren<MeshRenderer>();
                MeshRenderer floor = Model("wood_floor"), door = Model("wood_door");
                Transform parent = floor.transform.parent;
                var block = new MaterialPropertyBlock();
                block.SetColor("_Color", Color.red);
                floor.SetPropertyBlock(block);
                MeshRenderer[] first = BigPair(world.m_base + new Vector3(-15f, 0f, -15f)), second = BigPair(world.m_base + new Vector3(-15f, 0f, 15f));

                LargeSceneConfig.BaseBatching.Value = true;
                GameFixture.Frames(400);

                Assert.True(floor.isPartOfStaticBatch && floor.enabled && floor.transform.parent == parent);
                floor.GetPropertyBlock(block);
                Assert.Equal(Color.red, block.GetColor("_Color"));
                Assert.NotNull(parent.GetComponent<BoxCollider>());
                Assert.False(door.isPartOfStaticBatch);
                // One big pair fits in what the base left of the budget, the other does not.
                Assert.True(first.All(r => r.isPartOfStaticBatch) != second.All(r => r.isPartOfStaticBatch));
            });
            world.enabled = true;
        }
    }
}
