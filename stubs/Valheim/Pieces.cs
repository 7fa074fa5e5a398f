// Stand-in for the game's items and build pieces (the fields the plug-in reads and writes). Not the
// game: an item is its shared name and a stack, a piece its texts, icon and requirements.
using System.Collections.Generic;
using UnityEngine;

public class EffectList { }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_cheated;
        public GameObject m_dropPrefab;

        public class SharedData
        {
            public string m_name;
            public PieceTable m_buildPieces;
        }
    }
}

/// <summary>The pieces a building tool offers.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public bool m_groundOnly;
    public bool m_clipGround;
    public EffectList m_placeEffect = new EffectList();
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone }

    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public bool m_noRoofWear;
    public bool m_noSupportWear;
    public bool m_autoCreateFragments = true;
    public bool m_burnable = true;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_switchEffect = new EffectList();
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public bool m_distant;
}

public class TeleportWorld : MonoBehaviour { }
