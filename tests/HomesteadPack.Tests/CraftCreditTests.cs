/*
 * Tests craft credit. When an item that a still-locked achievement wants turns up in the local
 * player's inventory, the plug-in adds one to that item's craft stat in the base slot and in the
 * current difficulty's slot. The helpers register a test achievement with item-craft triggers and
 * read a slot's stat under "$item_" plus a lowercase name, as the ObjectDB stub names items. The
 * second test goes through cases that must count nothing. It then checks that turning the setting
 * back on credits an item still held, but not a cheated one.
 */
using UnityEngine;
using Xunit;

namespace HomesteadPack.Tests
{
    public class CraftCreditTests
    {
        /// <summary>
        /// Each listed item becomes its own trigger with the same amount and operator, and the
        /// achievement is put in a new list on the Achievements instance.
        /// </summary>
        private static Achievement Wants(bool unlocked, float amount, RequirementOperator op, params string[] items)
        {
            var a = new Achievement { m_id = "test", m_unlocked = unlocked };
            foreach (string item in items)
                a.m_itemCraftTriggers.Add(new Achievement.DictStatRequirement { m_stat = "$item_" + item, m_amount = amount, m_operator = op });
            var list = new AchievementList();
            list.m_achievements.Add(a);
            Achievements.m_instance.m_achievementLists.Add(list);
            return a;
        }

        private static float Crafted(int slot, string item)
        {
            Game.instance.GetPlayerProfile().m_playerStats[slot].m_itemCraftStats.TryGetValue("$item_" + item, out float n);
            return n;
        }

        [Fact]
        public void AWantedItemPickedUpCountsOnceInTheBaseAndCurrentSlot() => Fresh.Run(() =>
        {
            Session s = Session.Start();
            Wants(false, 1f, RequirementOperator.Equals, "resin");
            int current = Achievements.GetCurrentAchievementDifficultyIndex();

            // Resin is added twice, 3 then 1, yet each slot must end at 1, not 4 or 2. With the
            // stub's difficulty index 2, the slots read are 1 and 2.
            s.Player.GetInventory().AddItem(Session.Item("Resin"), 3);
            s.Player.GetInventory().AddItem(Session.Item("Resin"), 1);
            Frame.Step(4f);

            Assert.Equal((1f, 1f), (Crafted(1, "resin"), Crafted(current, "resin")));
            Assert.Equal(1, s.Count("[CraftCredit] counted '$item_resin' as crafted (found in inventory)"));
        });

        [Fact]
        public void ExcludedCheatedUnlockedUnmeetableAndOtherPlayersItemsCountNothingNorDoesTheSettingOff() => Fresh.Run(() =>
        {
            Session s = Session.Start();
            Wants(false, 1f, RequirementOperator.Equals, "resin", "honey", "dandelion", "stone", "wood", "finewood");
            // An achievement already unlocked must not earn credit.
            Wants(true, 1f, RequirementOperator.Equals, "greydwarfeye");
            // An Equals trigger for 2 cannot be met by adding one, so surtling core must count
            // nothing.
            Wants(false, 2f, RequirementOperator.Equals, "surtlingcore");
            // A GreaterOrEqual trigger must give nothing too; only the Equals triggers above are
            // expected to count.
            Wants(false, 1f, RequirementOperator.GreaterOrEqual, "moltencore");
            Inventory inv = s.Player.GetInventory();
            // The exclude list is split on both commas and semicolons, and spaces around entries
            // are allowed.
            HomesteadPlugin.CraftCreditExclude.Value = "$item_resin, $item_honey;$item_dandelion";

            foreach (string item in new[] { "Resin", "Honey", "Dandelion", "GreydwarfEye", "SurtlingCore", "MoltenCore" })
                inv.AddItem(Session.Item(item), 1);
            inv.AddItem(Session.Item("Stone"), 1, cheated: true);
            // Wood in another player's inventory must not count for the local player.
            new GameObject("Friend").AddComponent<Player>().GetInventory().AddItem(Session.Item("Wood"), 1);
            // Fine wood arrives while the setting is off, so nothing may count yet.
            HomesteadPlugin.CraftCreditEnabled.Value = false;
            inv.AddItem(Session.Item("FineWood"), 1);
            Frame.Step(4f);

            foreach (string item in new[] { "resin", "honey", "dandelion", "greydwarfeye", "surtlingcore", "moltencore", "stone", "wood", "finewood" })
                Assert.Equal(0f, Crafted(1, item));
            // Turning the setting on again must credit the fine wood still held, but never the
            // cheated stone.
            HomesteadPlugin.CraftCreditEnabled.Value = true;
            Frame.Step(4f);
            Assert.Equal(1f, Crafted(1, "finewood"));
            Assert.Equal(0f, Crafted(1, "stone"));
        });
    }
}
