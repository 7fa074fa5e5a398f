// Stand-in for the game's HUD and minimap: a 1920x1080 HUD root with the status-effect bar, the
// build menu's piece info, and the small map in the top-right corner with its biome label. No
// canvas is drawn; the rectangles are plain 2-D arithmetic.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public bool m_userHidden;
    public RectTransform m_statusEffectListRoot;
    /// <summary>What the build menu shows for the selected piece.</summary>
    public string m_pieceInfo = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
        ((RectTransform)m_rootObject.transform).sizeDelta = new Vector2(1920f, 1080f);
        m_statusEffectListRoot = (RectTransform)new GameObject("StatusEffects", typeof(RectTransform)).transform;
        m_statusEffectListRoot.SetParent(m_rootObject.transform, false);
        m_statusEffectListRoot.anchorMin = m_statusEffectListRoot.anchorMax = new Vector2(1f, 1f);
        m_statusEffectListRoot.anchoredPosition = new Vector2(-250f, -20f);
    }

    public bool IsVisible() => m_rootObject.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPieceInfo(Piece piece)
    {
        var reqs = new List<string>();
        foreach (Piece.Requirement r in piece.m_resources)
            reqs.Add((r.m_resItem != null ? r.m_resItem.gameObject.name : "?") + " x" + r.m_amount);
        // Here the piece info is only a string of the localized name and each requirement as
        // 'prefab xN', with '?' for a missing item; the game's Hud fills the build menu's panel
        // instead.
        m_pieceInfo = Localization.instance.Localize(piece.m_name) + ": " + string.Join(", ", reqs);
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public static Minimap instance;
    public GameObject m_smallRoot;
    public TMP_Text m_biomeNameSmall;
    public MapMode m_mode = MapMode.Small;

    private void Awake()
    {
        instance = this;
        var canvas = new GameObject("MinimapCanvas", typeof(RectTransform));
        canvas.transform.SetParent(transform, false);
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
        m_smallRoot = new GameObject("small", typeof(RectTransform));
        var small = (RectTransform)m_smallRoot.transform;
        small.SetParent(canvas.transform, false);
        small.anchorMin = small.anchorMax = small.pivot = new Vector2(1f, 1f);
        small.sizeDelta = new Vector2(200f, 200f);
        small.anchoredPosition = new Vector2(-20f, -20f);
        var biome = new GameObject("biome", typeof(RectTransform));
        biome.transform.SetParent(small, false);
        m_biomeNameSmall = biome.AddComponent<TextMeshProUGUI>();
        m_biomeNameSmall.font = new TMP_FontAsset { name = "Plain Serif SDF" };
        m_biomeNameSmall.fontSharedMaterial = new Material(Shader.Find("Standard")) { name = "Plain Serif SDF Material" };
        m_biomeNameSmall.text = "Meadows";
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode) => m_mode = mode;
}
