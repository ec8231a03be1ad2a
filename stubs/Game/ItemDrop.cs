// Stand-in of the game's ItemDrop, its ItemData/SharedData and Vector2i (plain, written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new();
    public ItemData m_itemData = new();
    public bool m_autoPickup = true;

    void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    void OnEnable() => s_instances.Add(this);
    void OnDisable() => s_instances.Remove(this);

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = item.m_dropPrefab ? Instantiate(item.m_dropPrefab, position, rotation) : null;
        if (go == null)
        {
            go = new GameObject(item.m_shared.m_name);
            go.transform.position = position;
            go.transform.rotation = rotation;
        }
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    [System.Serializable]
    public partial class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData == null ? null : new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable() => m_shared.m_itemType is >= ItemType.OneHandedWeapon and <= ItemType.Ammo;

        public partial class SharedData
        {
            public string m_name = "";
            public float m_useDurabilityDrain = 1f;
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_food;
            public float m_foodStamina;
            public float m_foodBurnTime;
            public Skills.SkillType m_skillType;
            public StatusEffect m_consumeStatusEffect;
            public PieceTable m_buildPieces;
        }

        /// <summary>
        /// These members take default numbers 0 to 18 in the order written. The game's enum gives
        /// them explicit, differently ordered values, so casts and stored numbers do not carry
        /// over.
        /// </summary>
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            Trophy,
            Misc,
            OneHandedWeapon,
            TwoHandedWeapon,
            TwoHandedWeaponLeft,
            Bow,
            Shield,
            Helmet,
            Chest,
            Legs,
            Hands,
            Shoulder,
            Utility,
            Tool,
            Torch,
            Ammo
        }
    }
}

public partial struct Vector2i(int x, int y) : System.IEquatable<Vector2i>
{
    public int x = x, y = y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object obj) => obj is Vector2i v && this == v;
    public override int GetHashCode() => x * 31 + y;
    public override string ToString() => $"({x}, {y})";
}
