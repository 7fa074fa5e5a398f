/*
 * Turns "Item:Amount" recipe strings into arrays of piece requirements, and formats such arrays
 * back into text for logging. Parse checks only the text. Build then resolves each name against
 * the loaded ObjectDB. Both return null at the first bad entry rather than a partial list. Warn,
 * which both use, logs each distinct rejection once.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace HomesteadPack
{
    /// <summary>
    /// Shared parser/builder for "Item:Amount,Item:Amount" recipe strings. Build returns null
    /// on any problem so the caller keeps the previous valid m_resources array untouched (a typo'd
    /// name or out-of-range amount can never strip a piece of its costs entirely).
    /// </summary>
    internal static class RecipeUtil
    {
        public const int MaxAmount = 9999;
        private static readonly HashSet<string> Warned = new(); // warn once per (what, reason)

        public static List<KeyValuePair<string, int>> Parse(string spec, string what)
        {
            if (string.IsNullOrWhiteSpace(spec)) { Warn(what, "recipe is empty"); return null; }
            List<KeyValuePair<string, int>> list = new();
            HashSet<string> seen = new(System.StringComparer.OrdinalIgnoreCase);
            // Commas and semicolons both separate entries, and empty pieces are dropped, so
            // "Wood:10,,Stone:5" yields two entries. A spec made only of separators falls through
            // to the no-entries check below.
            foreach (string part in spec.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Split(':');
                // An entry needs exactly one colon, so "Wood:10:2" splits into three parts and
                // rejects the whole spec. Invariant culture keeps number parsing independent of
                // the player's locale.
                if (kv.Length != 2 || string.IsNullOrWhiteSpace(kv[0]) || !int.TryParse(kv[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount))
                { Warn(what, $"invalid entry '{part.Trim()}' (expected Item:Amount)"); return null; }
                // "-3" parses as an integer but is rejected here, as is 10000.
                if (amount <= 0 || amount > MaxAmount)
                { Warn(what, $"amount out of range 1..{MaxAmount} in '{part.Trim()}'"); return null; }
                string item = kv[0].Trim();
                // Duplicates are matched ignoring case, so "wood:2,Wood:3" fails.
                if (!seen.Add(item)) { Warn(what, $"duplicate item '{item}'"); return null; }
                list.Add(new KeyValuePair<string, int>(item, amount));
            }
            if (list.Count == 0) { Warn(what, "recipe has no entries"); return null; }
            return list;
        }

        /// <summary>Null if ObjectDB isn't loaded, any entry fails, or the recipe is empty.</summary>
        public static Piece.Requirement[] Build(string spec, string what)
        {
            // Item names can only be resolved once ObjectDB has items. Before that, null is
            // returned without parsing or warning.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return null;
            List<KeyValuePair<string, int>> parsed = Parse(spec, what);
            if (parsed == null) return null;
            List<Piece.Requirement> reqs = new();
            foreach (KeyValuePair<string, int> kv in parsed)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(kv.Key);
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // A name that matches no prefab, or a prefab without an ItemDrop, rejects the
                // whole recipe, so no entry is silently dropped.
                if (item == null) { Warn(what, $"unknown item prefab '{kv.Key}'"); return null; }
                reqs.Add(new Piece.Requirement
                {
                    m_resItem = item, m_amount = kv.Value,
                    m_amountPerLevel = 1, m_recover = true
                });
            }
            return reqs.ToArray();
        }

        private static void Warn(string what, string msg)
        {
            // The key is the caller label plus the message, so repeated reads of the same bad
            // config log once, while a different error or caller still logs.
            if (Warned.Add(what + "|" + msg))
                HomesteadPlugin.Log.LogWarning($"[{what}] recipe rejected, previous valid recipe stays: {msg}");
        }

        public static string Describe(Piece.Requirement[] reqs)
        {
            if (reqs == null) return "(none)";
            StringBuilder sb = new();
            foreach (Piece.Requirement r in reqs)
            {
                if (sb.Length > 0) sb.Append(", ");
                // Missing items show as "?" so a broken array can still be logged, e.g. "Wood x10,
                // Stone x5".
                sb.Append(r.m_resItem != null ? r.m_resItem.gameObject.name : "?").Append(" x").Append(r.m_amount);
            }
            return sb.ToString();
        }
    }
}
