using HomesteadPack;
using Jotunn.Managers;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The loader's and the game's part around the plug-in, and no more: BepInEx loads it, the game
    /// brings up a world, and Jotunn's events are raised at the moments Jotunn would raise them.
    /// </summary>
    public static class Host
    {
        /// <summary>As BepInEx's chainloader does: a manager object with the plug-in as its
        /// component; its config lives under BepInEx/config of the working folder.</summary>
        public static HomesteadPlugin LoadPlugin()
        {
            var manager = new GameObject("BepInEx_Manager");
            return manager.AddComponent<HomesteadPlugin>();
        }

        /// <summary>A game starting: the item database and the scene, then Jotunn's registration of
        /// custom prefabs, then the HUD, the minimap, the day cycle and the local player. No frame
        /// has run yet when it returns.</summary>
        public static Player StartWorld()
        {
            var main = new GameObject("_GameMain");
            main.AddComponent<Game>();
            main.AddComponent<ZNet>();
            main.AddComponent<ObjectDB>();
            main.AddComponent<ZNetScene>();
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
            PrefabManager.InvokeOnPrefabsRegistered();
            main.AddComponent<EnvMan>();
            main.AddComponent<Achievements>();
            new GameObject("Hud").AddComponent<Hud>();
            new GameObject("Minimap").AddComponent<Minimap>();
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            return Player.m_localPlayer;
        }
    }
}
