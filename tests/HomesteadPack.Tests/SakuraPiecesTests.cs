/*
 * Checks the five sakura pieces the plug-in adds to the Cultivator's build table. It covers their
 * order, BeechSeeds costs, localized name, variant children, collider, LOD mesh, materials, petals
 * and the bonsai pot, first with graphics and then headless, where colliders stay but renderers
 * and petals are absent. It also checks that cost settings are parsed with a fallback, that the
 * generated bark texture tiles vertically, and that _SwayDistance on the materials follows the
 * sway settings live.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace HomesteadPack.Tests
{
    public class SakuraPiecesTests
    {
        /// <summary>
        /// Assert.Equal on a sequence compares order as well as contents, so the Cultivator must
        /// list the pieces exactly in this order.
        /// </summary>
        private static readonly string[] Ids = { "piece_sakura_large", "piece_sakura_young", "piece_sakura_weeping", "piece_sakura_bonsai", "piece_sakura_bush" };

        [Fact]
        public void FiveSakurasAreBuiltIntoTheCultivatorFromTheModelData()
        {
            Fresh.Run(() =>
            {
                Session.Start();
                Assert.Equal(Ids, Session.Cultivator.m_pieces.Select(p => p.name));
                // Expected BeechSeeds amount per id in Ids order, so the large tree costs 5 and
                // the bush 1; Single also fails if BeechSeeds is missing or listed twice.
                Assert.Equal(new[] { 5, 2, 4, 3, 1 }, Ids.Select(id => Session.Sakura(id).m_resources.Single(r => r.m_resItem.name == "BeechSeeds").m_amount));
                Assert.Equal("Great Sakura", Localization.instance.Localize(Session.Sakura(Ids[0]).m_name));

                GameObject large = Session.Sakura("piece_sakura_large").gameObject;
                Transform v0 = large.transform.Find("V0");
                // On the prefab itself only V0 is active; a missing V child would throw here
                // rather than fail the assertion.
                Assert.Equal(new[] { true, false, false, false, false }, Enumerable.Range(0, 5).Select(i => large.transform.Find("V" + i).gameObject.activeSelf));
                Assert.Equal(3f, v0.Find("Colliders").GetComponent<CapsuleCollider>().height, 3);
                LOD[] lods = v0.gameObject.GetComponent<LODGroup>().GetLODs();
                Assert.Equal(2, lods.Length);
                Mesh mesh = lods[0].renderers[0].GetComponent<MeshFilter>().sharedMesh;
                // Comparing a tuple checks both counts at once; the two submeshes line up with the
                // bark and flower materials checked next.
                Assert.Equal((12, 2), (mesh.vertexCount, mesh.subMeshCount));
                // Material names end in the piece id, so each tree's materials can be told apart
                // by name.
                Assert.Equal(new[] { "sakura_bark_piece_sakura_large", "sakura_flowers_piece_sakura_large" }, lods[0].renderers[0].sharedMaterials.Select(m => m.name));
                Assert.NotNull(v0.Find("Petals").GetComponent<ParticleSystem>());
                Assert.NotNull(Session.Sakura("piece_sakura_bonsai").transform.Find("V0").Find("Pot").GetComponent<MeshFilter>().sharedMesh);
            });
            Fresh.Run(() =>
            {
                // Headless sets Application.isBatchMode before the plug-in loads, so the pieces
                // are built without visuals.
                Session.Start(headless: true);
                Assert.Equal(Ids, Session.Cultivator.m_pieces.Select(p => p.name));
                GameObject large = Session.Sakura("piece_sakura_large").gameObject;
                Assert.NotNull(large.transform.Find("V0").Find("Colliders").GetComponent<CapsuleCollider>());
                // Passing true includes inactive children, so the hidden variants V1 to V4 must
                // have no renderers either.
                Assert.Empty(large.GetComponentsInChildren<Renderer>(true));
                // Transform.Find returns null for a missing child, so this asserts that the petal
                // object was never created.
                Assert.Null(large.transform.Find("V0").Find("Petals"));
            });
        }

        [Fact]
        public void ABadCostFallsBackToTheDefaultAndCostChangesReachThePieces() => Fresh.Run(() =>
        {
            // The config is written before the plug-in loads; an amount of 0 is rejected and the
            // young tree keeps its default cost of 2.
            Session s = Session.Start(config: "[4. Sakura]\nCostYoung = BeechSeeds:0\n");
            Assert.Equal("BeechSeeds x2", Session.Recipe(Session.Sakura("piece_sakura_young")));

            // Changing the entry at runtime rewrites the existing piece's recipe with no reload.
            HomesteadPlugin.CostBonsai.Value = "BeechSeeds:9,Resin:1";
            Assert.Equal("BeechSeeds x9, Resin x1", Session.Recipe(Session.Sakura("piece_sakura_bonsai")));
            // An item given without an amount counts as 1.
            HomesteadPlugin.CostBonsai.Value = "BeechSeeds:9,Resin";
            Assert.Equal("BeechSeeds x9, Resin x1", Session.Recipe(Session.Sakura("piece_sakura_bonsai")));
        });

        [Fact]
        public void ThePaintedBarkRepeatsWithoutASeam()
        {
            // With Repeat wrap the last row meets the first. Where the grain changes between two
            // rows, pixels step one 1/24 level (a light streak steps more), and no more of them
            // step across that edge than between any two rows inside.
            Canvas2D bark = SakuraTextures.BarkCanvas();
            // Counts the columns, of a 128-pixel row, where the red channel differs between rows a
            // and b by more than 0.001 and less than 0.05. This counts small grain steps and
            // leaves out equal pixels and large jumps.
            int Steps(int a, int b) => Enumerable.Range(0, 128).Count(x => Mathf.Abs(bark.Get(x, a).r - bark.Get(x, b).r) is > 0.001f and < 0.05f);
            // The wrap seam from row 127 to row 0 may have no more such steps than the busiest
            // pair of neighbouring rows inside the texture.
            Assert.True(Steps(127, 0) <= Enumerable.Range(0, 127).Max(y => Steps(y, y + 1)));
        }

        [Fact]
        public void SwayDistanceFollowsTheSwaySettings() => Fresh.Run(() =>
        {
            Session.Start();
            // Takes the first MeshRenderer, inactive ones included; the test then checks each of
            // its materials.
            Material[] mats = Session.Sakura("piece_sakura_large").gameObject.GetComponentsInChildren<MeshRenderer>(true)[0].sharedMaterials;
            // The sway base is 42% of the tree's height (6.5 m in the model data).
            Assert.All(mats, m => Assert.Equal(0.42f * 6.5f, m.GetFloat("_SwayDistance"), 3));

            // Strength scales the distance linearly: 0.42 × 6.5 × 2 = 5.46.
            HomesteadPlugin.SakuraSwayStrength.Value = 2f;
            Assert.All(mats, m => Assert.Equal(0.42f * 6.5f * 2f, m.GetFloat("_SwayDistance"), 3));
            // Turning sway off sets the distance to 0 whatever the strength.
            HomesteadPlugin.SakuraSway.Value = false;
            Assert.All(mats, m => Assert.Equal(0f, m.GetFloat("_SwayDistance")));
        });
    }
}
