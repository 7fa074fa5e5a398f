using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace HomesteadPack
{
    /// <summary>
    /// Configurable crafting cost for teleport portals. Other mods may also rewrite a piece's
    /// recipe, so instead of a one-shot assignment this re-applies our recipe from early-priority
    /// prefixes at every point where the recipe is read, writing .m_resources only when it differs
    /// and only once our recipe has actually parsed.
    /// Which variant gets which recipe:
    ///   portal_stone                                             -> Stone recipe
    ///   portal_wood / portal                                     -> Wood recipe
    ///   any other prefab with a TeleportWorld (third-party
    ///   portal mods)                                             -> name contains "stone" => Stone, else Wood
    /// </summary>
    internal static class PortalRecipes
    {
        private enum Kind { Stone, Wood }

        // recipe each portal piece had before we first changed it, restored when the feature is turned off
        private static readonly Dictionary<int, Piece.Requirement[]> Originals = new();
        private static readonly Dictionary<int, Kind> KindCache = new();
        /// <summary>
        /// Pieces without a TeleportWorld are remembered, so repeated read-point calls skip the
        /// component lookup.
        /// </summary>
        private static readonly HashSet<int> NotPortal = new();
        private static readonly Dictionary<string, Piece.Requirement[]> Cache = new();
        private static readonly Dictionary<Kind, Piece.Requirement[]> LastGood = new();
        private static readonly HashSet<string> Logged = new();
        private static ObjectDB _cacheDb;

        public static void ClearCache() { Cache.Clear(); }

        /// <summary>Drops the per-scene caches so a reconnect (new server) starts from a fresh state.</summary>
        public static void ClearSceneState()
        {
            Cache.Clear();
            LastGood.Clear();
            KindCache.Clear();
            NotPortal.Clear();
            Logged.Clear();
            _cacheDb = null;
        }

        // maps each TeleportWorld-carrying prefab to our recipe; cached per piece until the scene state is cleared
        private static bool TryGetKind(Piece piece, out Kind kind)
        {
            int id = piece.GetInstanceID();
            if (KindCache.TryGetValue(id, out kind)) return true;
            if (NotPortal.Contains(id)) return false;
            if (piece.GetComponent<TeleportWorld>() == null) { NotPortal.Add(id); return false; }

            // Instantiated copies carry a "(Clone)" suffix. Stripping it maps them to the same
            // recipe as their prefab.
            string prefab = piece.gameObject.name.Replace("(Clone)", "").Trim();
            string lower = prefab.ToLowerInvariant();
            string reason;
            // Exact vanilla names are tested before the "stone" substring, so the known prefabs
            // never fall through to the name heuristic.
            if (lower == "portal_stone") { kind = Kind.Stone; reason = "known vanilla stone portal"; }
            else if (lower == "portal_wood" || lower == "portal") { kind = Kind.Wood; reason = "known vanilla wood/legacy portal"; }
            else if (lower.Contains("stone")) { kind = Kind.Stone; reason = "third-party prefab, name contains 'stone'"; }
            else { kind = Kind.Wood; reason = "third-party prefab, default wood recipe"; }

            KindCache[id] = kind;
            HomesteadPlugin.Log.LogInfo($"[Portals] '{prefab}' -> {kind} recipe ({reason})");
            return true;
        }

        // last-good per kind so an invalid edit to one portal variant's config keeps its previous valid cost
        private static Piece.Requirement[] Desired(Kind kind)
        {
            // Null means "not ready", and Enforce then leaves the piece's recipe as it is.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return null;
            // Requirements hold ItemDrop references from one ObjectDB, so a new ObjectDB
            // invalidates every built array.
            if (_cacheDb != ObjectDB.instance) { Cache.Clear(); _cacheDb = ObjectDB.instance; }
            string spec = kind == Kind.Stone ? HomesteadPlugin.StonePortalRecipe.Value : HomesteadPlugin.WoodPortalRecipe.Value;
            // The key carries both kind and spec text, so editing either config value misses the
            // cache and forces a rebuild.
            string key = (kind == Kind.Stone ? "S|" : "W|") + spec;
            if (!Cache.TryGetValue(key, out var reqs))
            {
                reqs = RecipeUtil.Build(spec, "Portals/" + kind);
                // A failed build falls back to the last good array for this kind. It stays null if
                // the spec has never parsed. The result is cached under the spec, so a bad spec is
                // not re-parsed on every read.
                if (reqs != null) LastGood[kind] = reqs; else LastGood.TryGetValue(kind, out reqs);
                Cache[key] = reqs;
            }
            return reqs;
        }

        /// <summary>
        /// Called from the read-point prefixes, so whenever another mod re-sets a TeleportWorld
        /// piece's recipe it is corrected the next time the recipe is read.
        /// Only writes when the effective array actually differs.
        /// </summary>
        public static void Enforce(Piece piece)
        {
            if (piece == null || !HomesteadPlugin.PortalsEnabled.Value) return;
            if (!TryGetKind(piece, out Kind kind)) return;
            Piece.Requirement[] desired = Desired(kind);
            // This is a reference comparison. Desired hands out the same cached array each time,
            // so an array another mod put in is replaced even if its contents match. A piece
            // already holding ours is left alone.
            if (desired != null && piece.m_resources != desired)
            {
                // Only the first pre-change array is kept, so later rewrites never overwrite the
                // value that is restored on disable.
                if (!Originals.ContainsKey(piece.GetInstanceID())) Originals[piece.GetInstanceID()] = piece.m_resources;
                piece.m_resources = desired;
            }
        }

        public static void Apply()
        {
            if (ZNetScene.instance == null || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<TeleportWorld>() == null) continue;
                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null) continue;
                int id = piece.GetInstanceID();
                // The original is recorded before Enforce runs, so it holds the recipe as found at
                // first sight, not ours.
                if (!Originals.ContainsKey(id))
                {
                    Originals[id] = piece.m_resources;
                    HomesteadPlugin.Log.LogInfo(
                        $"[Portals] found TeleportWorld prefab '{prefab.name}', recipe at first sight: " + RecipeUtil.Describe(piece.m_resources));
                }
                // While disabled, every Apply puts the recorded original back.
                if (!HomesteadPlugin.PortalsEnabled.Value) { piece.m_resources = Originals[id]; continue; }
                Enforce(piece);

                string line = $"{prefab.name}: " + RecipeUtil.Describe(piece.m_resources);
                // Identical lines are logged once until the scene state is cleared, so repeated
                // Apply calls stay quiet.
                if (Logged.Add(line)) HomesteadPlugin.Log.LogInfo($"[Portals] recipe now -> {line}");
            }
        }

        /// <summary>One-shot startup diagnostic: lists every Harmony owner patching a recipe-reading method.</summary>
        public static void LogPatchOwners()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (MethodBase m in new MethodBase[]
                {
                    AccessTools.Method(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) }),
                    AccessTools.Method(typeof(Player), "PlacePiece"),
                    AccessTools.Method(typeof(Hud), "SetupPieceInfo")
                })
                {
                    // A method may not exist under this signature, and GetPatchInfo returns null
                    // for a method nobody has patched.
                    if (m == null) continue;
                    Patches p = Harmony.GetPatchInfo(m);
                    if (p == null) continue;
                    HashSet<string> owners = new HashSet<string>();
                    foreach (Patch pr in p.Prefixes) owners.Add(pr.owner);
                    foreach (Patch pr in p.Postfixes) owners.Add(pr.owner);
                    foreach (Patch pr in p.Transpilers) owners.Add(pr.owner);
                    sb.Append($"{m.DeclaringType.Name}.{m.Name} patched by: {string.Join(", ", owners)}; ");
                }
                HomesteadPlugin.Log.LogInfo("[Portals] " + sb);
            }
            catch (Exception e) { HomesteadPlugin.Log.LogWarning("[Portals] patch owner listing failed: " + e.Message); }
        }
    }

    /// <summary>
    /// Runs last among ZNetScene.Awake postfixes, so recipes other mods set there are already in
    /// place when Apply records originals and overwrites them.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Portals_Patch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            // start from a fresh state so cached instance IDs of a previous scene are never reused
            PortalRecipes.ClearSceneState();
            PortalRecipes.Apply();
            PortalRecipes.LogPatchOwners();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class ZNetScene_OnDestroy_Portals_Patch
    {
        /// <summary>
        /// Cached instance IDs belong to the scene being torn down, so they are dropped before it
        /// goes.
        /// </summary>
        private static void Prefix() { PortalRecipes.ClearSceneState(); }
    }

    /// <summary>
    /// Read points: the requirement check, TryPlacePiece, PlacePiece and the build menu's piece info
    /// each re-apply our recipe before reading it, so the menu and the actual crafting agree.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class Player_HaveRequirements_Portals_Patch
    {
        [HarmonyPriority(Priority.First)] // run before other prefixes, so .m_resources is ours before their check reads it
        private static void Prefix(Piece piece) { PortalRecipes.Enforce(piece); }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class Player_TryPlacePiece_Portals_Patch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Piece piece) { PortalRecipes.Enforce(piece); }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class Player_PlacePiece_Portals_Patch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Piece piece) { PortalRecipes.Enforce(piece); }
    }

    [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
    internal static class Hud_SetupPieceInfo_Portals_Patch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Piece piece) { PortalRecipes.Enforce(piece); }
    }
}
