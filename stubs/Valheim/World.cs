// Stand-in for the game's world: network time, the scene's prefabs, the item database, the day
// cycle, the player profile's crafting stats, achievements and localization. The vanilla prefabs,
// items and materials the plug-in looks up by name are made here with plain placeholder art. Not the
// game: no networking, saving, weather or real content.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private double m_netTime;

    private void Awake() { instance = this; }
    /// <summary>
    /// Net time here is only the sum of frame times plus whatever SetNetTime sets; in the game,
    /// clients take it from the server.
    /// </summary>
    private void Update() { m_netTime += Time.deltaTime; }

    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;

    private void Awake() { instance = this; }

    private double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
    public float GetDayFraction() => (float)(Now % m_dayLengthSec / m_dayLengthSec);
    public int GetDay() => (int)(Now / m_dayLengthSec);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        Transform root = ZNetScene.Container("Items", transform);
        // Only these twelve items exist, so GetItemPrefab gives null for any other name, where the
        // game's item database holds every item.
        foreach (string name in new[] { "Wood", "FineWood", "Stone", "Grausten", "Resin", "Dandelion", "Honey",
                     "GreydwarfEye", "SurtlingCore", "MoltenCore", "BeechSeeds", "Cultivator" })
        {
            var item = new GameObject(name);
            item.transform.SetParent(root, false);
            ItemDrop drop = item.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_dropPrefab = item;
            m_items.Add(item);
        }
        var table = new GameObject("_CultivatorPieceTable");
        table.transform.SetParent(root, false);
        GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table.AddComponent<PieceTable>();
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        Transform root = Container("Prefabs", transform);
        var pieceShader = new Shader("Custom/Piece", "_Color", "_MainTex", "_BumpMap", "_Glossiness", "_Metallic", "_MetallicGlossMap",
            "_EmissionColor", "_EmissionMap", "_ValueNoise", "_ValueNoiseVertex");
        var vegetation = new Shader("Custom/Vegetation", "_Color", "_MainTex", "_BumpMap", "_Cutoff", "_Height", "_SwaySpeed",
            "_SwayDistance", "_TwoSidedNormals", "_EmissionColor", "_MossTex", "_MossAlpha", "_MossBlend", "_RippleDistance");

        // Only six prefabs exist here (three portals, the floor, the sapling and the beech),
        // unlike the game's scene.
        Portal(root, "portal_wood", ("FineWood", 20), ("GreydwarfEye", 10), ("SurtlingCore", 2));
        Portal(root, "portal_stone", ("Grausten", 20), ("GreydwarfEye", 10), ("SurtlingCore", 2));
        Portal(root, "portal", ("Wood", 20), ("SurtlingCore", 2));

        GameObject floor = Prefab(root, "wood_floor");
        floor.AddComponent<Piece>();
        floor.AddComponent<WearNTear>();
        floor.AddComponent<MeshRenderer>().sharedMaterial = new Material(pieceShader) { name = "wood_floor", mainTexture = Plain(64, 64, new Color(0.5f, 0.36f, 0.22f)) };

        Prefab(root, "Beech_Sapling").AddComponent<Piece>();

        GameObject beech = Prefab(root, "Beech1");
        beech.AddComponent<MeshRenderer>().sharedMaterials = new[]
        {
            new Material(vegetation) { name = "beech_bark", mainTexture = Plain(128, 128, new Color(0.35f, 0.3f, 0.26f)) },
            new Material(vegetation) { name = "beech_leaf", mainTexture = Plain(64, 64, new Color(0.3f, 0.5f, 0.2f)) },
        };
        var leaves = new GameObject("leaf_particles");
        leaves.transform.SetParent(beech.transform, false);
        leaves.AddComponent<ParticleSystem>();
        leaves.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(new Shader("Custom/Particle", "_Color", "_MainTex")) { name = "leaf_particle" };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { instance = null; }

    /// <summary>An inactive holder, so the prefabs below it never run.</summary>
    internal static Transform Container(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    private GameObject Prefab(Transform root, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root, false);
        m_prefabs.Add(go);
        return go;
    }

    private void Portal(Transform root, string name, params (string item, int amount)[] recipe)
    {
        GameObject go = Prefab(root, name);
        go.AddComponent<TeleportWorld>();
        var reqs = new List<Piece.Requirement>();
        foreach (var (item, amount) in recipe)
            reqs.Add(new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = amount });
        Piece p = go.AddComponent<Piece>();
        p.m_name = "$piece_" + name;
        p.m_resources = reqs.ToArray();
    }

    private static Texture2D Plain(int w, int h, Color c)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        var px = new Color[w * h];
        for (int i = 0; i < px.Length; i++) px[i] = c;
        tex.SetPixels(px);
        return tex;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() { instance = this; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    public class PlayerStats
    {
        public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
    }

    /// <summary>One slot per achievement difficulty; index 1 is the base.</summary>
    public PlayerStats[] m_playerStats = { new PlayerStats(), new PlayerStats(), new PlayerStats(), new PlayerStats() };

    /// <summary>Counts into the base slot and the current difficulty's slot.</summary>
    public void IncrementStatItemCraft(string item, float amount, bool cheated)
    {
        int current = Achievements.GetCurrentAchievementDifficultyIndex();
        for (int i = 0; i < m_playerStats.Length; i++)
            if (i == 1 || i == current)
            {
                m_playerStats[i].m_itemCraftStats.TryGetValue(item, out float n);
                m_playerStats[i].m_itemCraftStats[item] = n + amount;
            }
    }
}

public enum RequirementOperator { Equals, GreaterOrEqual }

public class Achievement
{
    public string m_id;
    public bool m_unlocked;
    public List<DictStatRequirement> m_itemCraftTriggers = new List<DictStatRequirement>();

    public class DictStatRequirement
    {
        public string m_stat;
        public RequirementOperator m_operator;
        public float m_amount = 1f;
    }
}

public class AchievementList
{
    public List<Achievement> m_achievements = new List<Achievement>();
}

public class Achievements : MonoBehaviour
{
    public static Achievements m_instance;
    public List<AchievementList> m_achievementLists = new List<AchievementList>();
    public int m_difficultyIndex = 2;

    private void Awake() { m_instance = this; }

    public static int GetCurrentAchievementDifficultyIndex() => m_instance != null ? m_instance.m_difficultyIndex : 1;
    public static bool CanGetAchievements(bool cheated) => !cheated;
}

public class Localization
{
    private static Localization m_instance;
    private string m_language = "English";
    private readonly Dictionary<string, Dictionary<string, string>> m_words = new Dictionary<string, Dictionary<string, string>>();

    public static Localization instance => m_instance ??= new Localization();

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    public void AddWord(string language, string key, string value)
    {
        if (!m_words.TryGetValue(language, out var words)) m_words[language] = words = new Dictionary<string, string>();
        words[key] = value;
    }

    /// <summary>Replaces each $token with its text in the selected language, else the English one.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => Word(m_language, m.Groups[1].Value) ?? Word("English", m.Groups[1].Value) ?? m.Value);

    private string Word(string language, string key)
        => m_words.TryGetValue(language, out var words) && words.TryGetValue(key, out string w) ? w : null;
}
