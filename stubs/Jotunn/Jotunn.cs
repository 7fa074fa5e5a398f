// Stand-in for the Jotunn mod library: the members the plug-in calls, doing their work against the
// game stand-in. PrefabManager keeps its prefabs under an inactive container, PieceManager puts a
// piece in the named piece table with its requirements resolved to the game's items, and the
// localization hands its texts to the game's Localization. RenderManager does not render: it
// answers a blank sprite of the requested size. The events are raised by the host (the start) at
// the moments the library would raise them.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        /// <summary>Binds a setting. Whether it is synced matters only to a server, which this
        /// stand-in does not have.</summary>
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile configFile, string section, string key, T defaultValue,
            string description, bool synced = true, AcceptableValueBase acceptableValues = null)
            => configFile.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Cultivator = "_CultivatorPieceTable";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public bool Enabled { get; set; } = true;
        public bool AllowedInDungeons { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            PieceTable = pieceConfig.PieceTable;
            Requirements = pieceConfig.Requirements;
            Piece = piecePrefab.GetComponent<Piece>();
            Piece.m_name = pieceConfig.Name;
            Piece.m_description = pieceConfig.Description;
            Piece.m_icon = pieceConfig.Icon;
            Piece.m_enabled = pieceConfig.Enabled;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        internal RequirementConfig[] Requirements { get; }
    }

    public class CustomLocalization
    {
        /// <summary>Adds texts for one language, keyed by token without its '$'.</summary>
        public void AddTranslation(string language, Dictionary<string, string> translations)
        {
            foreach (KeyValuePair<string, string> t in translations)
                Localization.instance.AddWord(language, t.Key, t.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;

        /// <summary>Raised by the host once the game's prefabs exist.</summary>
        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>Raised by the host once the custom prefabs are registered in the scene.</summary>
        public static void InvokeOnPrefabsRegistered() => OnPrefabsRegistered?.Invoke();

        /// <summary>A prefab made here, else one of the scene's or the item database's.</summary>
        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out GameObject prefab)) return prefab;
            if (ZNetScene.instance != null)
                foreach (GameObject p in ZNetScene.instance.m_prefabs)
                    if (p.name == name) return p;
            return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        /// <summary>A cube-like prefab (mesh, renderer, box collider) under an inactive container,
        /// so its behaviours never run; only its instances do.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            if (_container == null)
            {
                _container = new GameObject("Prefabs");
                _container.SetActive(false);
            }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(_container.transform, false);
            prefab.AddComponent<MeshFilter>();
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<BoxCollider>();
            if (addZNetView) prefab.AddComponent<ZNetView>();
            _prefabs[name] = prefab;
            return prefab;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>Resolves the requirements to the game's items and puts the piece in its table.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            var reqs = new List<Piece.Requirement>();
            foreach (RequirementConfig rc in customPiece.Requirements)
                reqs.Add(new Piece.Requirement
                {
                    m_resItem = ObjectDB.instance.GetItemPrefab(rc.Item)?.GetComponent<ItemDrop>(),
                    m_amount = rc.Amount, m_amountPerLevel = rc.AmountPerLevel, m_recover = rc.Recover
                });
            customPiece.Piece.m_resources = reqs.ToArray();
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable table = item.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
                if (table != null && table.name == customPiece.PieceTable)
                {
                    table.m_pieces.Add(customPiece.PiecePrefab);
                    return true;
                }
            }
            return false;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization _localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => _localization;
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = new Quaternion(0.25f, -0.36f, 0.1f, 0.89f);

        public class RenderRequest
        {
            public RenderRequest(GameObject target) { }
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public Quaternion Rotation { get; set; } = IsometricRotation;
            public float FieldOfView { get; set; } = 0.5f;
            public float ParticleSimulationTime { get; set; } = 5f;
            public bool UseCache { get; set; } = true;
        }

        /// <summary>Not a renderer: a blank sprite of the requested size.</summary>
        public Sprite Render(RenderRequest renderRequest)
        {
            var tex = new Texture2D(renderRequest.Width, renderRequest.Height, TextureFormat.RGBA32, false);
            return Sprite.Create(tex, new Rect(0, 0, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f));
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs { }

    public class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>Raised by the host when the server's values have been taken.</summary>
        public static void InvokeOnConfigurationSynchronized()
            => OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs());
    }
}
