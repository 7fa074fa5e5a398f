/*
 * Tests portal recipes. Once a session starts, the wood, stone and legacy portal prefabs must
 * carry the configured costs. After being overwritten, they get those costs back when read for
 * building or on a config sync. Turning the feature off returns the ZNetScene stub's own costs.
 * Placing a piece must take exactly the configured items. Malformed recipe strings are rejected,
 * each with one logged reason, and the last good recipe stays. Portals from other mods get the
 * stone recipe only when their name contains 'stone'.
 */
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace HomesteadPack.Tests
{
    public class PortalTests
    {
        /// <summary>
        /// The expected recipes, as Session.Recipe writes them; the legacy 'portal' prefab is
        /// expected to share the wood recipe.
        /// </summary>
        private const string Wood = "FineWood x40, GreydwarfEye x20, SurtlingCore x4";
        private const string Stone = "MoltenCore x5, GreydwarfEye x20, Grausten x30";

        /// <summary>
        /// A one-stone recipe put on a piece, to see whether the plug-in writes its own back.
        /// </summary>
        private static Piece.Requirement[] Foreign() => new[] { new Piece.Requirement { m_resItem = Session.Item("Stone").GetComponent<ItemDrop>(), m_amount = 1 } };

        [Fact]
        public void PortalsGetTheConfiguredRecipesAtSceneLoadReadPointsAndSyncUntilDisabled() => Fresh.Run(() =>
        {
            Session s = Session.Start();
            Piece wood = Session.Prefab("portal_wood"), stone = Session.Prefab("portal_stone"), legacy = Session.Prefab("portal");
            Assert.Equal((Wood, Stone, Wood), (Session.Recipe(wood), Session.Recipe(stone), Session.Recipe(legacy)));

            wood.m_resources = Foreign();
            // After the overwrite, the requirement check must fail and leave the configured wood
            // recipe on the piece.
            Assert.False(s.Player.HaveRequirements(wood, Player.RequirementMode.CanBuild));
            Assert.Equal(Wood, Session.Recipe(wood));
            stone.m_resources = Foreign();
            // A config sync must restore the stone recipe too.
            SynchronizationManager.InvokeOnConfigurationSynchronized();
            Assert.Equal(Stone, Session.Recipe(stone));

            // Turning portals off must give back the costs the ZNetScene stub builds for each
            // prefab.
            HomesteadPlugin.PortalsEnabled.Value = false;
            Assert.Equal("FineWood x20, GreydwarfEye x10, SurtlingCore x2", Session.Recipe(wood));
            Assert.Equal("Grausten x20, GreydwarfEye x10, SurtlingCore x2", Session.Recipe(stone));
            Assert.Equal("Wood x20, SurtlingCore x2", Session.Recipe(legacy));
        });

        [Fact]
        public void ABuildTakesExactlyTheConfiguredCost() => Fresh.Run(() =>
        {
            Session s = Session.Start();
            Piece stone = Session.Prefab("portal_stone");
            Inventory inv = s.Player.GetInventory();
            inv.AddItem(Session.Item("MoltenCore"), 5);
            inv.AddItem(Session.Item("GreydwarfEye"), 20);
            // One grausten short of 30, so placing fails and gives null.
            inv.AddItem(Session.Item("Grausten"), 29);
            Assert.Null(s.Player.TryPlacePiece(stone, Vector3.zero));

            inv.AddItem(Session.Item("Grausten"), 1);
            Assert.Equal("portal_stone(Clone)", s.Player.TryPlacePiece(stone, Vector3.zero).name);
            // The build must take all 55 items (5 + 20 + 30), leaving the inventory empty.
            Assert.Empty(inv.GetAllItems());
        });

        [Fact]
        public void BadRecipesAreRejectedWithOneWarningAndTheLastGoodOneStays() => Fresh.Run(() =>
        {
            Session s = Session.Start();
            // Each spec hits a different rejection: empty, separators only, a non-number, an
            // amount below 1 or above 9999, too many parts, a duplicate that differs only in case,
            // and a name not in the item database.
            foreach (string spec in new[] { "", ",;", "Wood:x", "Wood:0", "Wood:10000", "Wood:5:2", "Wood:5,wood:3", "Unobtainium:1" })
                Assert.Null(RecipeUtil.Build(spec, "Test"));
            foreach (string reason in new[] { "recipe is empty", "recipe has no entries", "invalid entry 'Wood:x'", "amount out of range 1..9999 in 'Wood:0'",
                         "amount out of range 1..9999 in 'Wood:10000'", "invalid entry 'Wood:5:2'", "duplicate item 'wood'", "unknown item prefab 'Unobtainium'" })
                Assert.Equal(1, s.Count("[Test] recipe rejected, previous valid recipe stays: " + reason));
            // Spaces around names and amounts, ';' as a separator and a trailing ',' are all
            // accepted, giving two entries.
            Assert.Equal(2, RecipeUtil.Build(" Wood : 5 ;Resin:2,", "Test").Length);

            Piece wood = Session.Prefab("portal_wood");
            HomesteadPlugin.WoodPortalRecipe.Value = "FineWood:12";
            // This value repeats an item, so it is rejected and FineWood:12 stays. Building the
            // piece info twice must restore that recipe, while the rejection is logged only once.
            HomesteadPlugin.WoodPortalRecipe.Value = "FineWood:12,FineWood:1";
            wood.m_resources = Foreign();
            Hud.instance.SetupPieceInfo(wood);
            Hud.instance.SetupPieceInfo(wood);
            Assert.Equal("$piece_portal_wood: FineWood x12", Hud.instance.m_pieceInfo);
            Assert.Equal(1, s.Count("[Portals/Wood] recipe rejected"));
        });

        [Fact]
        public void ThirdPartyPortalsTakeTheStoneRecipeOnlyWithStoneInTheirName() => Fresh.Run(() =>
        {
            Session s = Session.Start();
            foreach (string name in new[] { "GreatStoneGate(Clone)", "my_portal_arch" })
            {
                var go = new GameObject(name);
                go.AddComponent<TeleportWorld>();
                Piece piece = go.AddComponent<Piece>();
                // The requirement check is the read point that gives these new pieces a recipe.
                s.Player.HaveRequirements(piece, Player.RequirementMode.CanBuild);
                Assert.Equal(name.Contains("Stone") ? Stone : Wood, Session.Recipe(piece));
            }
            // The log must name the piece without its '(Clone)' suffix.
            Assert.Equal(1, s.Count("'GreatStoneGate' -> Stone recipe (third-party prefab, name contains 'stone')"));
            Assert.Equal(1, s.Count("'my_portal_arch' -> Wood recipe (third-party prefab, default wood recipe)"));
        });
    }
}
