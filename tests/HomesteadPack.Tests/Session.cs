/*
 * Test harness that sends Console output into Log, sets Application.isBatchMode for headless runs
 * and can write a config file before Host loads the plug-in, then optionally starts a world and
 * keeps its Player. Static helpers reach item prefabs, pieces and the Cultivator's build table
 * through the game's singletons. They also format a piece's cost as "Name xN" items joined by ",
 * ", the form the cost tests compare against.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using UnityEngine;

namespace HomesteadPack.Tests
{
    /// <summary>The plug-in loaded and its world brought up as the start does, with the log kept.</summary>
    internal sealed class Session
    {
        /// <summary>
        /// Start writes the config text here before loading the plug-in, so the plug-in reads it at
        /// load.
        /// </summary>
        public const string ConfigPath = "BepInEx/config/talrimex.valheim.homesteadpack.cfg";

        public readonly StringWriter Log = new StringWriter();
        public HomesteadPlugin Plugin;
        public Player Player;

        /// <summary>Writes the saved config text first, if any. No frame has run on return.</summary>
        public static Session Start(bool headless = false, string config = null, bool world = true)
        {
            var s = new Session();
            // Console.SetOut is process-wide; each new Session takes over the output.
            Console.SetOut(s.Log);
            Application.isBatchMode = headless;
            if (config != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, config);
            }
            s.Plugin = Host.LoadPlugin();
            // With world false, Player stays null.
            if (world) s.Player = Host.StartWorld();
            return s;
        }

        /// <summary>
        /// Regex.Escape makes the text match literally; occurrences are counted without overlap.
        /// </summary>
        public int Count(string text) => Regex.Matches(Log.ToString(), Regex.Escape(text)).Count;

        public static GameObject Item(string name) => ObjectDB.instance.GetItemPrefab(name);
        /// <summary>
        /// List.Find returns null when no prefab has that name, so GetComponent then throws.
        /// </summary>
        public static Piece Prefab(string name) => ZNetScene.instance.m_prefabs.Find(p => p.name == name).GetComponent<Piece>();
        public static PieceTable Cultivator => Item("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        /// <summary>
        /// Searches only the Cultivator's table, so it finds only pieces that were added there.
        /// </summary>
        public static Piece Sakura(string id) => Cultivator.m_pieces.Find(p => p.name == id).GetComponent<Piece>();
        public static string Recipe(Piece p) => string.Join(", ", p.m_resources.Select(r => r.m_resItem.name + " x" + r.m_amount));
    }
}
