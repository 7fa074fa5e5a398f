/*
 * After each inventory change of the local player, a Harmony postfix calls Check, which raises the
 * profile's item-craft stat for inventory items named by a one-craft requirement of a still-locked
 * achievement. Rebuild collects those names into a static set and parses the exclusion list from
 * config. Check skips any item whose stat is already at least 1 in both the slot at index 1 and
 * the current difficulty's slot. It also skips items for which CanGetAchievements refuses. All
 * state is static, so it is shared by every call for the whole session.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HomesteadPack
{
    // ===================================================================
    // Credits the "crafted" stat for items the local player holds in the
    // inventory, for every item that an unlocked-not-yet achievement asks to
    // be crafted once. The stat goes through the profile's own
    // IncrementStatItemCraft, so the game's clamps and bookkeeping apply.
    // ===================================================================
    static class CraftCredit
    {
        /// <summary>Names of all item {craft} == 1 triggers, any achievement list.</summary>
        static readonly HashSet<string> Needed = new HashSet<string>();
        /// <summary>
        /// Replaced with a new set, not cleared, whenever the exclusion text changes.
        /// </summary>
        static HashSet<string> _excluded = new HashSet<string>();

        /// <summary>
        /// Unscaled time after which Rebuild may recollect Needed even for the same achievements
        /// instance.
        /// </summary>
        static float _nextRebuild;
        static Achievements _cachedFor;
        static bool _tableLogged;
        static string _excludedSpec;

        /// <summary>Called when the local player's inventory changes.</summary>
        public static void Check()
        {
            if (!HomesteadPlugin.CraftCreditEnabled.Value)
                return;

            Player player = Player.m_localPlayer;
            if (player == null || Game.instance == null || Achievements.m_instance == null
                || ObjectDB.instance == null)
                return;
            if (player.m_isLoading)
                return;
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile == null)
                return;

            // Runs on every check: the exclusion list reparses only when its text changes, and the
            // achievement scan is throttled.
            Rebuild();
            if (Needed.Count == 0)
                return;

            // Inventory only.
            List<ItemDrop.ItemData> mine = player.GetInventory().GetAllItems();

            // The crafted stat is checked in the base slot and in the current difficulty's slot.
            int difficulty = Achievements.GetCurrentAchievementDifficultyIndex();
            Dictionary<string, float> baseStats = profile.m_playerStats[1].m_itemCraftStats;
            // An out-of-range index falls back to the base dictionary, so both tests below read
            // the same values.
            Dictionary<string, float> currentStats = difficulty >= 0 && difficulty < profile.m_playerStats.Length
                ? profile.m_playerStats[difficulty].m_itemCraftStats
                : baseStats;

            foreach (ItemDrop.ItemData item in mine)
            {
                if (item == null || item.m_shared == null)
                    continue;
                string name = item.m_shared.m_name;
                if (!Needed.Contains(name) || _excluded.Contains(name))
                    continue;

                float inBase, inCurrent;
                // Skipped only when both slots already reach 1; for example, base 1 and current 0
                // still leads to an increment.
                if (baseStats.TryGetValue(name, out inBase) && inBase >= 1f
                    && currentStats.TryGetValue(name, out inCurrent) && inCurrent >= 1f)
                    continue;

                if (!Achievements.CanGetAchievements(item.m_cheated))
                    continue;

                // Increments by one per call, so a name skipped above is not counted again on
                // later inventory changes.
                profile.IncrementStatItemCraft(name, 1f, item.m_cheated);

                if (HomesteadPlugin.CraftCreditLog.Value)
                    HomesteadPlugin.Log.LogInfo("[CraftCredit] counted '" + name + "' as crafted (found in inventory)");
            }
        }

        static void Rebuild()
        {
            string spec = HomesteadPlugin.CraftCreditExclude.Value ?? "";
            if (spec != _excludedSpec)
            {
                _excludedSpec = spec;
                _excluded = new HashSet<string>();
                // Entries split on commas or semicolons and are trimmed: "Axe; Club,," gives "Axe"
                // and "Club".
                foreach (string s in spec.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
                    _excluded.Add(s.Trim());
            }

            // Example: a rebuild at t=100 sets the next one to t=110, so checks at t=105 reuse
            // Needed unless the achievements instance changed.
            if (_cachedFor == Achievements.m_instance && Time.unscaledTime < _nextRebuild)
                return;
            _cachedFor = Achievements.m_instance;
            _nextRebuild = Time.unscaledTime + 10f;

            Needed.Clear();

            foreach (AchievementList list in Achievements.m_instance.m_achievementLists)
            {
                foreach (Achievement a in list.m_achievements)
                {
                    // Unlocked achievements are left out, so their items stop being credited after
                    // the next rebuild.
                    if (a == null || a.m_unlocked || a.m_itemCraftTriggers.Count == 0)
                        continue;
                    foreach (Achievement.DictStatRequirement req in a.m_itemCraftTriggers)
                    {
                        // Only equality requirements of exactly one craft can be met this way.
                        if (req.m_operator != RequirementOperator.Equals || req.m_amount != 1f)
                            continue;
                        if (string.IsNullOrEmpty(req.m_stat))
                            continue;
                        Needed.Add(req.m_stat);
                    }
                }
            }

            // The flag is set only once Needed has entries, so an empty scan does not use up the
            // one-time table dump.
            if (!_tableLogged && Needed.Count > 0)
            {
                _tableLogged = true;   // once per session
                foreach (AchievementList list in Achievements.m_instance.m_achievementLists)
                    foreach (Achievement a in list.m_achievements)
                        if (a != null && a.m_itemCraftTriggers.Count > 0)
                            HomesteadPlugin.Log.LogInfo(string.Format(
                                "[CraftCredit] achievement '{0}' counts crafted items: {1} (unlocked: {2})",
                                a.m_id, a.m_itemCraftTriggers.Count, a.m_unlocked));
            }
        }

    }

    // ===================================================================
    // Runs the check whenever the local player's inventory changes.
    // ===================================================================
    [HarmonyPatch(typeof(Player), "OnInventoryChanged")]
    static class Player_OnInventoryChanged_Patch
    {
        static void Postfix(Player __instance)
        {
            // Other players' inventory changes also run this postfix and must not touch the local
            // profile.
            if (__instance != Player.m_localPlayer)
                return;
            // Exceptions are logged as warnings and not rethrown into the game's inventory-change
            // handling.
            try { CraftCredit.Check(); }
            catch (System.Exception ex)
            {
                HomesteadPlugin.Log.LogWarning("CraftCredit (inventory): " + ex.Message);
            }
        }
    }
}
