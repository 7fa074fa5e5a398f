/*
 * Runs one scripted session against the plug-in and prints each result to the console. Main loads
 * the plug-in into _plugin and starts a world into _player, and every job after that reads both
 * fields. Main registers the craft achievements before any job runs, so Credits has something to
 * track. Portals, Clock, Credits, Pieces and Trees then run in that order. Each job that changes a
 * language or a setting sets it back before it returns, so later jobs and the saved config file
 * see the usual values.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HomesteadPack;
using TMPro;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The start: loads the plug-in, brings up a world and plays a short session touching every
    /// job, printing what a player would see. `-batchmode` runs it as a dedicated server would,
    /// without graphics.
    /// </summary>
    public static class Program
    {
        private static HomesteadPlugin _plugin;
        private static Player _player;

        public static void Main()
        {
            _plugin = Host.LoadPlugin();
            string cfg = _plugin.Config.ConfigFilePath;
            // The file is read before StartWorld, so the count reflects what loading the plug-in
            // wrote. Only lines in the "key = value" form count. Section headers such as "[1.
            // Portals]" and the "#" and "##" description lines are skipped.
            Console.WriteLine($"config {Path.GetFullPath(cfg)}: {File.ReadAllLines(cfg).Count(l => !l.StartsWith("#") && l.Contains(" = "))} settings");
            _player = Host.StartWorld();
            // The world's achievements exist from the start, as the game's do.
            var list = new AchievementList();
            // Wants gives each listed stat its own trigger that needs exactly that many crafts.
            // Here resin and dandelion must each have been crafted exactly once.
            list.m_achievements.Add(Wants("craft_meadows", 1f, "$item_resin", "$item_dandelion"));
            list.m_achievements.Add(Wants("craft_honey_twice", 2f, "$item_honey"));
            Achievements.m_instance.m_achievementLists.Add(list);
            Frame.Run(2);

            Portals();
            Clock();
            Credits();
            Pieces();
            Trees();
        }

        private static void Portals()
        {
            Console.WriteLine("\n== Portal recipes");
            foreach (string name in new[] { "portal_wood", "portal_stone", "portal" })
                Console.WriteLine($"{name}: {Recipe(Prefab(name))}");

            Piece stone = Prefab("portal_stone");
            Inventory inv = _player.GetInventory();
            // Adds exactly the amounts the recipe lists, so this first attempt has what it needs
            // and nothing extra.
            foreach (Piece.Requirement r in stone.m_resources) inv.AddItem(r.m_resItem.gameObject, r.m_amount);
            Console.WriteLine("inventory: " + Items(inv));
            // TryPlacePiece returns null when nothing is placed, so the ?? turns a refusal into
            // "not placed".
            Console.WriteLine("build portal_stone: " + (_player.TryPlacePiece(stone, new Vector3(4f, 0f, 4f))?.name ?? "not placed"));
            Console.WriteLine("inventory after: " + Items(inv));
            foreach (Piece.Requirement r in stone.m_resources) inv.AddItem(r.m_resItem.gameObject, r.m_amount);
            // After refilling the full recipe, one unit of the first requirement is removed by its
            // shared item name. This leaves the inventory one item short for the second attempt.
            inv.RemoveItem(stone.m_resources[0].m_resItem.m_itemData.m_shared.m_name, 1);
            Console.WriteLine("inventory: " + Items(inv));
            Console.WriteLine("build portal_stone one item short: " + (_player.TryPlacePiece(stone, new Vector3(8f, 0f, 4f))?.name ?? "not placed"));

            Piece wood = Prefab("portal_wood");
            // Overwrites the prefab's requirements directly, the way another mod would. This
            // checks what the build menu shows when someone else has set the recipe, e.g. "Stone
            // x1".
            wood.m_resources = new[] { new Piece.Requirement { m_resItem = Item("Stone"), m_amount = 1 } };
            Console.WriteLine("another writer set portal_wood to: " + Recipe(wood));
            Hud.instance.SetupPieceInfo(wood);
            Console.WriteLine("build menu shows: " + Hud.instance.m_pieceInfo);

            // Settings changed while running are put back afterwards, so the config file keeps the
            // player's values.
            ConfigEntry<string> woodRecipe = Setting<string>("1. Portals", "WoodPortalRecipe");
            string saved = woodRecipe.Value;
            // "lots" is not a number, so this shows how a recipe setting with an unreadable amount
            // is handled.
            woodRecipe.Value = "FineWood:lots";
            Hud.instance.SetupPieceInfo(wood);
            Console.WriteLine("after WoodPortalRecipe = FineWood:lots, build menu shows: " + Hud.instance.m_pieceInfo);
            // In the stub, every change to Value saves the config file. Without this restore, the
            // test value would stay written to disk.
            woodRecipe.Value = saved;

            ConfigEntry<bool> enabled = Setting<bool>("1. Portals", "Enabled");
            bool savedEnabled = enabled.Value;
            // With the feature off, the recipes printed next show what the portals cost without
            // the plug-in's changes.
            enabled.Value = false;
            foreach (string name in new[] { "portal_wood", "portal_stone", "portal" })
                Console.WriteLine($"Enabled = false, {name}: {Recipe(Prefab(name))}");
            enabled.Value = savedEnabled;
        }

        private static void Clock()
        {
            Console.WriteLine("\n== HUD clock");
            ShowClockAt(0.25, "day 3, fraction 0.25");
            ShowClockAt(0.55, "day 3, fraction 0.55");
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            Frame.Run(2);
            PrintClock("big map open");
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            Localization.instance.SetLanguage("Ukrainian");
            ShowClockAt(0.9, "game language Ukrainian, fraction 0.9");
            Localization.instance.SetLanguage("English");
        }

        private static void ShowClockAt(double fraction, string what)
        {
            // Sets the network time to three whole day lengths plus the fraction. For example, a
            // 1200-second day with fraction 0.25 gives 3900 seconds.
            ZNet.instance.SetNetTime(EnvMan.instance.m_dayLengthSec * (3 + fraction));
            Frame.Run(2);
            PrintClock(what);
        }

        private static void PrintClock(string what)
        {
            // The clock is looked up by name as a sibling of the minimap's small root. If it is
            // missing, Find returns null and the Text calls below throw.
            Transform clock = Minimap.instance.m_smallRoot.transform.parent.Find("HomesteadClock");
            string Text(string n) => clock.Find(n).GetComponent<TMP_Text>().text;
            // GetWorldCorners fills the corners in the order bottom-left, top-left, top-right,
            // bottom-right. corners[0].y is therefore the minimap's bottom edge, to compare with
            // the clock's position.
            var corners = new Vector3[4];
            ((RectTransform)Minimap.instance.m_smallRoot.transform).GetWorldCorners(corners);
            Console.WriteLine($"{what}: shown {clock.gameObject.activeSelf}, '{Text("Time")}' '{Text("Phase")}' '{Text("Day")}', "
                + $"at {clock.localPosition} under the minimap's bottom edge at y {corners[0].y}, "
                + $"status effects at {Hud.instance.m_statusEffectListRoot.anchoredPosition}");
        }

        private static void Credits()
        {
            Console.WriteLine("\n== Craft credit");
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            // The stats are read from two slots: slot 1, printed as the base slot, and the slot at
            // the current difficulty index. If the two indexes are equal, both columns show the
            // same dictionary.
            int current = Achievements.GetCurrentAchievementDifficultyIndex();
            foreach (string name in new[] { "Resin", "Dandelion", "Honey" })
            {
                _player.GetInventory().AddItem(Item(name).gameObject, 1);
                string stat = Item(name).m_itemData.m_shared.m_name;
                // TryGetValue leaves the out value at 0 when the stat has never been recorded, so
                // a missing stat prints as 0.
                profile.m_playerStats[1].m_itemCraftStats.TryGetValue(stat, out float inBase);
                profile.m_playerStats[current].m_itemCraftStats.TryGetValue(stat, out float inCurrent);
                Console.WriteLine($"picked up {name}: crafted {stat} = {inBase} in the base slot, {inCurrent} in slot {current}");
            }
        }

        private static void Pieces()
        {
            Console.WriteLine("\n== The Cultivator's pieces");
            PieceTable table = Item("Cultivator").m_itemData.m_shared.m_buildPieces;
            PrintPieces(table);
            Localization.instance.SetLanguage("Ukrainian");
            PrintPieces(table);
            Localization.instance.SetLanguage("English");

            // The first entry in the Cultivator's piece table is treated as the large sakura.
            // CostLarge is later set and read against this same piece.
            GameObject large = table.m_pieces[0];
            Console.WriteLine($"{large.name} levels:");
            for (int i = 0; i < 5; i++)
            {
                // Expects children V0 to V4. A missing level makes Find return null, and the next
                // line throws.
                Transform v = large.transform.Find("V" + i);
                string colliders = string.Join(", ", v.gameObject.GetComponentsInChildren<Collider>(true).Select(Describe));
                // Only the first renderer of each LOD is described: its mesh's vertex count and
                // its material names. No LODGroup at all prints "none".
                string lods = string.Join("; ", v.gameObject.GetComponentsInChildren<LODGroup>(true).SelectMany(g => g.GetLODs()).Select(l =>
                    $"{l.renderers[0].GetComponent<MeshFilter>().sharedMesh.vertexCount} vertices, {string.Join("+", l.renderers[0].sharedMaterials.Select(m => m.name))}"));
                ParticleSystem petals = v.Find("Petals")?.GetComponent<ParticleSystem>();
                Console.WriteLine($"  V{i} active {v.gameObject.activeSelf}: colliders {colliders}; lods {(lods == "" ? "none" : lods)}; petals "
                    + (petals == null ? "none" : $"up to {petals.main.maxParticles}, {petals.emission.rateOverTime.constant}/s"));
            }

            ConfigEntry<string> cost = Setting<string>("4. Sakura", "CostLarge");
            string saved = cost.Value;
            cost.Value = "BeechSeeds:7";
            Console.WriteLine($"CostLarge = {cost.Value}: {Recipe(large.GetComponent<Piece>())}");
            // "seven" does not parse as an amount, so the two prints compare a valid cost with a
            // malformed one.
            cost.Value = "BeechSeeds:seven";
            Console.WriteLine($"CostLarge = {cost.Value}: {Recipe(large.GetComponent<Piece>())}");
            cost.Value = saved;

            // Includes inactive children. With no MeshRenderer, tree is null and the loop prints
            // "no materials (headless)" instead of reading floats.
            Renderer tree = large.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault();
            ConfigEntry<float> sway = Setting<float>("4. Sakura", "SwayStrength");
            float savedSway = sway.Value;
            // The saved value comes last, so the final pass both prints it and restores the
            // setting. That is why no separate restore line follows the loop.
            foreach (float strength in new[] { 1f, 2.5f, savedSway })
            {
                sway.Value = strength;
                Console.WriteLine($"SwayStrength = {strength}: " + (tree == null ? "no materials (headless)"
                    : string.Join(", ", tree.sharedMaterials.Select(m => $"{m.name} _SwayDistance {m.GetFloat("_SwayDistance"):0.00}"))));
            }
        }

        private static void PrintPieces(PieceTable table)
        {
            foreach (GameObject p in table.m_pieces)
            {
                Piece piece = p.GetComponent<Piece>();
                Console.WriteLine($"{Localization.instance.Localize(piece.m_name)} ({Localization.instance.Localize(piece.m_description)}): "
                    + $"{Recipe(piece)}, enabled {piece.m_enabled}, icon {piece.m_icon.rect.width}x{piece.m_icon.rect.height}");
            }
        }

        private static void Trees()
        {
            Console.WriteLine("\n== Planted sakuras");
            PieceTable table = Item("Cultivator").m_itemData.m_shared.m_buildPieces;
            _player.GetInventory().AddItem(Item("BeechSeeds").gameObject, 20);
            // If a placement is refused, that slot holds null and the loop below throws on
            // t.transform.
            GameObject[] trees =
            {
                _player.TryPlacePiece(table.m_pieces[0].GetComponent<Piece>(), new Vector3(6f, 0f, 3f)),
                _player.TryPlacePiece(table.m_pieces[1].GetComponent<Piece>(), new Vector3(-12f, 0f, 20f)),
            };
            // The player first stands at the origin and then 300 units along x. The first tree is
            // at about 6.7 and then 294.0 units away; the second at about 23.3 and then 312.6. Two
            // frames run after each move before the trees are read.
            foreach (Vector3 at in new[] { Vector3.zero, new Vector3(300f, 0f, 0f) })
            {
                _player.transform.position = at;
                Frame.Run(2);
                foreach (GameObject t in trees)
                {
                    // Takes the first active level among V0 to V4. First throws if none of them is
                    // active.
                    Transform shown = Enumerable.Range(0, 5).Select(i => t.transform.Find("V" + i)).First(v => v.gameObject.activeSelf);
                    ParticleSystem petals = shown.Find("Petals")?.GetComponent<ParticleSystem>();
                    Console.WriteLine($"player at {at}: {t.name} at {t.transform.position} shows {shown.name}, scale {t.transform.localScale.x:0.000}, petals "
                        + (petals == null ? "none" : petals.isPlaying ? $"falling at {petals.emission.rateOverTime.constant:0.00}/s" : "stopped"));
                }
            }
        }

        /// <summary>
        /// Each stat gets its own trigger with the Equals operator on the same count. An
        /// achievement with two stats therefore needs both to match exactly.
        /// </summary>
        private static Achievement Wants(string id, float times, params string[] stats)
        {
            var a = new Achievement { m_id = id };
            foreach (string s in stats)
                a.m_itemCraftTriggers.Add(new Achievement.DictStatRequirement { m_stat = s, m_operator = RequirementOperator.Equals, m_amount = times });
            return a;
        }

        private static string Describe(Collider c) => c switch
        {
            CapsuleCollider k => $"capsule r {k.radius:0.00} h {k.height:0.00}",
            SphereCollider s => $"sphere r {s.radius:0.00} at y {s.center.y:0.00}",
            BoxCollider b => $"box {b.size}",
            _ => c.GetType().Name
        };

        /// <summary>
        /// Returns null when the key is not bound or is bound with a different type, because
        /// TryGetEntry casts with as. A later .Value on that null then throws.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string section, string key)
        {
            _plugin.Config.TryGetEntry(section, key, out ConfigEntry<T> entry);
            return entry;
        }

        /// <summary>
        /// Find returns null for a name that is not registered, and GetComponent on it then throws.
        /// </summary>
        private static Piece Prefab(string name) => ZNetScene.instance.m_prefabs.Find(p => p.name == name).GetComponent<Piece>();
        private static ItemDrop Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();
        /// <summary>
        /// A requirement with no item prints as "?" next to its amount, e.g. "? x2".
        /// </summary>
        private static string Recipe(Piece p) => string.Join(", ", p.m_resources.Select(r => (r.m_resItem != null ? r.m_resItem.name : "?") + " x" + r.m_amount));
        /// <summary>
        /// Prints each stack as its drop prefab's name and count, or "(empty)" when the inventory
        /// holds nothing.
        /// </summary>
        private static string Items(Inventory inv) => inv.GetAllItems().Count == 0 ? "(empty)" : string.Join(", ", inv.GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack));
    }
}
