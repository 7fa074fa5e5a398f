/*
 * Acts as the mod's entry point. On load it binds every configuration entry into static fields,
 * rewrites string settings that still hold earlier defaults, and hooks Jotunn prefab and sync
 * events plus per-setting change events, so portal and sakura recipes are always rebuilt through
 * the single ReapplyRecipes path. Each frame, Update counts down a three-second timer that drives
 * the craft-credit check. Harmony patches across the assembly are applied only after configuration
 * and event wiring are complete. The static Log, Instance and config fields are set in Awake, so
 * anything reading them depends on Awake having run first.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using UnityEngine;

namespace HomesteadPack
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class HomesteadPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "talrimex.valheim.homesteadpack";
        public const string ModName = "Homestead Pack";
        /// <summary>
        /// Used by the version check above and printed in the load message, so bumping it changes
        /// which peers can connect.
        /// </summary>
        public const string ModVersion = "1.0.13";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static HomesteadPlugin Instance;

        // config
        internal static ConfigEntry<bool> PortalsEnabled;
        internal static ConfigEntry<string> StonePortalRecipe;
        internal static ConfigEntry<string> WoodPortalRecipe;

        internal static ConfigEntry<bool> ClockEnabled;
        internal static ConfigEntry<string> ClockLanguage;
        internal static ConfigEntry<string> ClockAnchor;
        internal static ConfigEntry<float> ClockOffsetX;
        internal static ConfigEntry<float> ClockOffsetY;
        internal static ConfigEntry<float> ClockScale;
        internal static ConfigEntry<float> ClockWidth;
        internal static ConfigEntry<float> ClockHeight;
        internal static ConfigEntry<int> ClockTimeFontSize;
        internal static ConfigEntry<int> ClockInfoFontSize;
        internal static ConfigEntry<float> ClockBackgroundOpacity;
        internal static ConfigEntry<bool> ClockShowIcon;
        internal static ConfigEntry<bool> ClockShowPhase;
        internal static ConfigEntry<bool> ClockShowDay;
        internal static ConfigEntry<bool> ClockShowStrip;
        internal static ConfigEntry<bool> ClockShiftStatusEffects;
        internal static ConfigEntry<float> ClockStatusEffectGap;

        internal static ConfigEntry<bool> CraftCreditEnabled;
        internal static ConfigEntry<string> CraftCreditExclude;
        internal static ConfigEntry<bool> CraftCreditLog;

        internal static ConfigEntry<bool> SakuraEnabled;
        internal static ConfigEntry<string> CostLarge;
        internal static ConfigEntry<string> CostYoung;
        internal static ConfigEntry<string> CostWeeping;
        internal static ConfigEntry<string> CostBonsai;
        internal static ConfigEntry<string> CostBush;

        internal static ConfigEntry<bool> SakuraCards;
        internal static ConfigEntry<string> SakuraBarkTint;
        internal static ConfigEntry<bool> SakuraSway;
        internal static ConfigEntry<float> SakuraSwayStrength;
        internal static ConfigEntry<bool> SakuraPetals;
        internal static ConfigEntry<float> SakuraPetalRate;
        internal static ConfigEntry<float> SakuraEffectRange;

        /// <summary>
        /// Seconds until the next craft-credit check. It starts at zero, so the first Update runs a
        /// check immediately.
        /// </summary>
        private float _creditTimer;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Binding must come after Log is set, because Migrate logs through it, and before
            // Migrate, which reads and writes these entries.
            BindConfig();
            // move installs that still carry the old default value to the new one
            Migrate(StonePortalRecipe, "SurtlingCore:5,GreydwarfEye:20,Grausten:30", "MoltenCore:5,GreydwarfEye:20,Grausten:30");
            // The five sakura costs all move to Beech Seeds. A user-edited value that differs by
            // even one character or space is left as it is.
            Migrate(CostLarge, "FineWood:10,Wood:10,Resin:6,Dandelion:4", "BeechSeeds:5");
            Migrate(CostYoung, "Wood:8,Resin:3,Dandelion:2", "BeechSeeds:2");
            Migrate(CostWeeping, "FineWood:8,Resin:5,Dandelion:4,Honey:1", "BeechSeeds:4");
            Migrate(CostBonsai, "Stone:4,Wood:2,Resin:2,Dandelion:2", "BeechSeeds:3");
            Migrate(CostBush, "Wood:4,Resin:2,Dandelion:3", "BeechSeeds:1");
            Strings.Register();

            // Sakura pieces are registered once vanilla prefabs exist, while recipes and icons
            // wait for OnPrefabsRegistered. ReapplyRecipes is subscribed before RenderIcons, so it
            // runs first when that event fires.
            PrefabManager.OnVanillaPrefabsAvailable += SakuraPieces.Register;
            PrefabManager.OnPrefabsRegistered += ReapplyRecipes;
            PrefabManager.OnPrefabsRegistered += SakuraPieces.RenderIcons;
            // After a server pushes its synced values, recipes are rebuilt so that the admin's
            // portal and sakura costs replace the local ones.
            SynchronizationManager.OnConfigurationSynchronized += delegate { ReapplyRecipes(); };

            // Each recipe string re-applies when edited. PortalsEnabled is hooked separately
            // because it is a bool and cannot share this string-typed array.
            foreach (ConfigEntry<string> c in new[] { StonePortalRecipe, WoodPortalRecipe, CostLarge, CostYoung, CostWeeping, CostBonsai, CostBush })
            {
                c.SettingChanged += delegate { ReapplyRecipes(); };
            }
            PortalsEnabled.SettingChanged += delegate { ReapplyRecipes(); };
            // Only the two sway settings refresh at runtime. FallingPetals, PetalRate, EffectRange
            // and the restart-only sakura settings get no handler here.
            SakuraSway.SettingChanged += delegate { SakuraPieces.ApplyWindConfig(); };
            SakuraSwayStrength.SettingChanged += delegate { SakuraPieces.ApplyWindConfig(); };
            // This fires for any entry in the config file, not only clock entries, so every
            // setting change marks the clock dirty.
            Config.SettingChanged += delegate { ClockHud.MarkDirty(); };

            // Runs last, so any patch that reads the static config entries finds them already
            // bound.
            new Harmony(ModGuid).PatchAll(typeof(HomesteadPlugin).Assembly);
            Log.LogInfo("Homestead Pack " + ModVersion + " loaded");
        }

        /// <summary>
        /// Uses exact string equality, so only untouched defaults move. For example,
        /// "SurtlingCore:5,GreydwarfEye:20,Grausten:30" becomes the MoltenCore recipe, while
        /// "SurtlingCore:6,..." stays unchanged. Assigning Value makes BepInEx raise
        /// SettingChanged, and in Awake this happens before any handlers are attached.
        /// </summary>
        private static void Migrate(ConfigEntry<string> entry, string oldDefault, string newValue)
        {
            if (entry.Value == oldDefault)
            {
                entry.Value = newValue;
                Log.LogInfo("Config " + entry.Definition.Section + "/" + entry.Definition.Key + " upgraded from the old default to '" + newValue + "'");
            }
        }

        private void Update()
        {
            // Unscaled delta keeps the three-second cadence even when Time.timeScale is changed or
            // set to zero.
            _creditTimer -= Time.unscaledDeltaTime;
            if (_creditTimer <= 0f)
            {
                // The timer is reset to 3 rather than increased by 3, so overshoot is dropped: a
                // value of -0.02 becomes 3. Because the reset happens before the check, a throwing
                // check still waits a full interval and logs at most one warning, containing only
                // ex.Message, per interval.
                _creditTimer = 3f;
                try { CraftCredit.Check(); }
                catch (Exception ex) { Log.LogWarning("CraftCredit: " + ex.Message); }
            }
        }

        /// <summary>
        /// The shared rebuild path for prefab registration, config sync and setting edits, so it
        /// can run many times in one session. On every call the PortalRecipes cache is cleared
        /// before Apply, and sakura costs are applied after the portals. Any exception is logged
        /// with its full ToString and swallowed, so the calling event or settings handler carries
        /// on. Steps after the one that failed are skipped for that call.
        /// </summary>
        internal static void ReapplyRecipes()
        {
            try
            {
                PortalRecipes.ClearCache();
                PortalRecipes.Apply();
                SakuraPieces.ApplyCosts();
            }
            catch (Exception ex) { Log.LogWarning("ReapplyRecipes: " + ex); }
        }

        private void BindConfig()
        {
            // Entries bound with synced: true become Jotunn admin-only values that the server
            // sends to clients. Entries bound with synced: false stay per-client.
            PortalsEnabled = Config.BindConfig("1. Portals", "Enabled", true,
                "Change portal recipes. Server-controlled: only the server admin's value is used in multiplayer.", synced: true);
            // A prefab name is matched as "stone" by the portal code, and every other teleport
            // prefab falls under WoodPortalRecipe.
            StonePortalRecipe = Config.BindConfig("1. Portals", "StonePortalRecipe", "MoltenCore:5,GreydwarfEye:20,Grausten:30",
                "Recipe for every portal prefab with 'stone' in its name (portal_stone). Format: ItemPrefab:Amount,ItemPrefab:Amount. Server-controlled.", synced: true);
            WoodPortalRecipe = Config.BindConfig("1. Portals", "WoodPortalRecipe", "FineWood:40,GreydwarfEye:20,SurtlingCore:4",
                "Recipe for every other TeleportWorld prefab (portal_wood and the legacy 'portal' prefab). Server-controlled.", synced: true);

            ClockEnabled = Config.BindConfig("2. Clock", "Enabled", true, "Show the clock under the minimap.", synced: false);
            // BepInEx replaces a value outside an AcceptableValueList with the list's first entry,
            // so a Language of "French" is read as Auto.
            ClockLanguage = Config.BindConfig("2. Clock", "Language", "Auto",
                "Clock language: Auto (Ukrainian if the game is Ukrainian, otherwise English), Ukrainian, English.", synced: false,
                acceptableValues: new AcceptableValueList<string>("Auto", "Ukrainian", "English"));
            ClockAnchor = Config.BindConfig("2. Clock", "Anchor", "Minimap",
                "Minimap = under the small map (follows it). ScreenTopRight = fixed to the screen's top-right corner (fallback if the layout looks wrong).", synced: false,
                acceptableValues: new AcceptableValueList<string>("Minimap", "ScreenTopRight"));
            ClockOffsetX = Config.BindConfig("2. Clock", "OffsetX", 0f, "Horizontal offset in pixels (positive = right).", synced: false);
            ClockOffsetY = Config.BindConfig("2. Clock", "OffsetY", -4f, "Vertical offset in pixels (negative = lower).", synced: false);
            // Range-limited entries are clamped by BepInEx, so a Scale of 5 becomes 3 and 0.1
            // becomes 0.4.
            ClockScale = Config.BindConfig("2. Clock", "Scale", 1f, "Overall scale of the clock panel.", synced: false,
                acceptableValues: new AcceptableValueRange<float>(0.4f, 3f));
            // Width and Height are given before Scale is applied. The defaults 200x58 at a Scale
            // of 1.5 give a 300x87 panel.
            ClockWidth = Config.BindConfig("2. Clock", "Width", 200f, "Panel width in pixels (before Scale).", synced: false,
                acceptableValues: new AcceptableValueRange<float>(120f, 500f));
            ClockHeight = Config.BindConfig("2. Clock", "Height", 58f, "Panel height in pixels (before Scale).", synced: false,
                acceptableValues: new AcceptableValueRange<float>(30f, 160f));
            ClockTimeFontSize = Config.BindConfig("2. Clock", "TimeFontSize", 24, "Font size of the HH:MM text.", synced: false,
                acceptableValues: new AcceptableValueRange<int>(8, 64));
            ClockInfoFontSize = Config.BindConfig("2. Clock", "InfoFontSize", 16, "Font size of the phase / day text.", synced: false,
                acceptableValues: new AcceptableValueRange<int>(6, 48));
            ClockBackgroundOpacity = Config.BindConfig("2. Clock", "BackgroundOpacity", 0.6f, "Opacity of the dark panel background.", synced: false,
                acceptableValues: new AcceptableValueRange<float>(0f, 1f));
            ClockShowIcon = Config.BindConfig("2. Clock", "ShowIcon", true, "Show the sun / moon icon.", synced: false);
            ClockShowPhase = Config.BindConfig("2. Clock", "ShowPhase", true, "Show the time-of-day name (dawn, morning, noon...).", synced: false);
            ClockShowDay = Config.BindConfig("2. Clock", "ShowDay", true, "Show the day number.", synced: false);
            ClockShowStrip = Config.BindConfig("2. Clock", "ShowStrip", true, "Show the thin 24-hour strip with the current-time marker.", synced: false);
            // Works together with StatusEffectGap, which adds extra pixels between the clock and
            // the moved icons.
            ClockShiftStatusEffects = Config.BindConfig("2. Clock", "ShiftStatusEffects", true, "Move the status-effect icons down so the clock does not cover them.", synced: false);
            ClockStatusEffectGap = Config.BindConfig("2. Clock", "StatusEffectGap", 6f, "Extra gap (pixels) between the clock and the status effects.", synced: false);

            // Runs through the three-second Update check, not on every inventory change.
            CraftCreditEnabled = Config.BindConfig("3. Craft achievements", "Enabled", true,
                "Count an item for the 'craft everything' achievements as soon as it is in your inventory (picked up, received from a friend). Cheated items and cheat-marked profiles are still blocked by the game.", synced: false);
            CraftCreditExclude = Config.BindConfig("3. Craft achievements", "ExcludeItems", "",
                "Comma separated shared-names (e.g. $item_sword_dyrnwyn) that must still be crafted for real.", synced: false);
            CraftCreditLog = Config.BindConfig("3. Craft achievements", "LogCredits", true, "Write every credited item to the BepInEx log.", synced: false);

            // Left unsynced even though it must match on every player, and no change handler is
            // attached, which fits its restart requirement.
            SakuraEnabled = Config.BindConfig("4. Sakura", "Enabled", true,
                "Add the five sakura trees; they are planted with the Cultivator using Beech Seeds. Must match on all players. Needs a game restart.", synced: false);
            // These five cost strings use the same ItemPrefab:Amount format as the portal recipes
            // and are re-applied through ReapplyRecipes.
            CostLarge = Config.BindConfig("4. Sakura", "CostLarge", "BeechSeeds:5", "Cost of the Great Sakura. Server-controlled.", synced: true);
            CostYoung = Config.BindConfig("4. Sakura", "CostYoung", "BeechSeeds:2", "Cost of the Young Sakura. Server-controlled.", synced: true);
            CostWeeping = Config.BindConfig("4. Sakura", "CostWeeping", "BeechSeeds:4", "Cost of the Weeping Sakura. Server-controlled.", synced: true);
            CostBonsai = Config.BindConfig("4. Sakura", "CostBonsai", "BeechSeeds:3", "Cost of the Potted Sakura Bonsai. Server-controlled.", synced: true);
            CostBush = Config.BindConfig("4. Sakura", "CostBush", "BeechSeeds:1", "Cost of the Flowering Sakura Bush. Server-controlled.", synced: true);
            // This entry and BarkTint have no change handler, which is consistent with their
            // restart note.
            SakuraCards = Config.BindConfig("4. Sakura", "FoliageCards", true,
                "Visual quality only: true = two LOD levels with full flower cards, false = one cheaper LOD level. Never changes colliders, variants or saved identity. Needs a game restart.", synced: false);
            SakuraBarkTint = Config.BindConfig("4. Sakura", "BarkTint", "1.00,1.00,1.00",
                "Multiplicative tint of the sakura bark texture, R,G,B 0..1. 1,1,1 = as painted. Needs a game restart.", synced: false);
            SakuraSway = Config.BindConfig("4. Sakura", "Sway", true, "Gently sway the crowns (only when you are nearby).", synced: false);
            // Both multipliers accept 0 to 4, and 0 turns the effect off without using the on/off
            // switch.
            SakuraSwayStrength = Config.BindConfig("4. Sakura", "SwayStrength", 1f, "Sway amplitude multiplier.", synced: false,
                acceptableValues: new AcceptableValueRange<float>(0f, 4f));
            SakuraPetals = Config.BindConfig("4. Sakura", "FallingPetals", true, "Falling petal particles (only when you are nearby).", synced: false);
            SakuraPetalRate = Config.BindConfig("4. Sakura", "PetalRate", 1f, "Petal emission multiplier (0 = off).", synced: false,
                acceptableValues: new AcceptableValueRange<float>(0f, 4f));
            // Caps both sway and petals. It is clamped to 5 to 120 meters, so 200 becomes 120.
            SakuraEffectRange = Config.BindConfig("4. Sakura", "EffectRange", 35f,
                "Sway and petals only run within this distance (meters) of the local player.", synced: false,
                acceptableValues: new AcceptableValueRange<float>(5f, 120f));
        }
    }
}
