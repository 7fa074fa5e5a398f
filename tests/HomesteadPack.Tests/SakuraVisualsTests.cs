/*
 * Plants sakura trees as the player would: it gives seeds, places a piece, then runs frames so
 * that each tree picks one of its variants V0 to V4 and a scale. Two trees at the same point must
 * make the same choice, so the pick depends on position. Petals play only within SakuraEffectRange
 * of the player and follow SakuraPetals and SakuraPetalRate. Headless trees still pick a variant,
 * with no petals and no logged exception.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace HomesteadPack.Tests
{
    public class SakuraVisualsTests
    {
        private static GameObject Plant(Player player, string id, Vector3 at)
        {
            // Five seeds cover the costliest sakura, the large one at 5.
            player.GetInventory().AddItem(Session.Item("BeechSeeds"), 5);
            return player.TryPlacePiece(Session.Sakura(id), at);
        }

        /// <summary>
        /// Single fails unless exactly one variant is active, so every call also asserts that.
        /// </summary>
        private static GameObject Shown(GameObject tree) => Enumerable.Range(0, 5).Select(i => tree.transform.Find("V" + i).gameObject).Single(v => v.activeSelf);
        private static ParticleSystem Petals(GameObject tree) => Shown(tree).transform.Find("Petals").GetComponent<ParticleSystem>();

        [Fact]
        public void TreesAtOneSpotAgreeAndPetalsFallOnlyNearThePlayer() => Fresh.Run(() =>
        {
            Session s = Session.Start();
            var at = new Vector3(10f, 0f, 4f);
            GameObject a = Plant(s.Player, "piece_sakura_large", at), b = Plant(s.Player, "piece_sakura_large", at);
            Frame.Run(2);

            Assert.Equal(Shown(a).name, Shown(b).name);
            Assert.Equal(a.transform.localScale, b.transform.localScale);
            Assert.InRange(a.transform.localScale.x, 0.9f, 1.12f);
            Assert.True(Petals(a).isPlaying);
            // Emission rate per second at default settings.
            Assert.Equal(0.6f, Petals(a).emission.rateOverTime.constant, 3);
            // Only placed copies switch variant; the prefab stays on V0.
            Assert.Equal("V0", Shown(Session.Sakura("piece_sakura_large").gameObject).name);

            // Moves the player 1 m beyond the effect range along z, which stops the petals.
            s.Player.transform.position = new Vector3(10f, 0f, 4f + HomesteadPlugin.SakuraEffectRange.Value + 1f);
            Frame.Run(1);
            Assert.False(Petals(a).isPlaying);
        });

        [Fact]
        public void PetalsStayOffWhenFallingPetalsIsOffOrThePetalRateIsZero() => Fresh.Run(() =>
        {
            Session s = Session.Start();
            GameObject tree = Plant(s.Player, "piece_sakura_bush", Vector3.one);
            HomesteadPlugin.SakuraPetals.Value = false;
            Frame.Run(2);
            Assert.False(Petals(tree).isPlaying);

            HomesteadPlugin.SakuraPetals.Value = true;
            HomesteadPlugin.SakuraPetalRate.Value = 0f;
            Frame.Run(1);
            // A rate of 0 keeps the petals stopped even when falling petals are on.
            Assert.False(Petals(tree).isPlaying);

            HomesteadPlugin.SakuraPetalRate.Value = 2f;
            Frame.Run(1);
            // With a rate setting of 2, the bush emits 0.5 per second.
            Assert.Equal(0.5f, Petals(tree).emission.rateOverTime.constant, 3);
        });

        [Fact]
        public void AHeadlessTreeStillPicksItsLevelWithoutPetals() => Fresh.Run(() =>
        {
            Session s = Session.Start(headless: true);
            GameObject tree = Plant(s.Player, "piece_sakura_weeping", new Vector3(10f, 0f, 4f));
            Frame.Run(2);
            Assert.Null(Shown(tree).transform.Find("Petals"));
            Assert.InRange(tree.transform.localScale.x, 0.92f, 1.12f);
            // Log holds all Console output from Session.Start on, so any logged exception would
            // show here.
            Assert.DoesNotContain("[Exception]", s.Log.ToString());
        });
    }
}
