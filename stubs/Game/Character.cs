// Stand-in of the game's Character, Humanoid, HitData, Skills, Destructible, Ragdoll, CharacterDrop, DropTable and Projectile (plain, written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour
{
    public bool m_boss;
    public float m_health = 100f;
    public float m_stamina = 100f;
    public Transform m_eye;
    public readonly List<string> m_messages = new();
    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        if (m_eye == null) m_eye = transform;
    }

    public SEMan GetSEMan() => m_seman;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : default;

    public bool IsDead() => m_dead;

    /// <summary>
    /// Fixed to false in this stub, whereas the game's Humanoid reports whether an attack is in
    /// progress.
    /// </summary>
    public bool InAttack() => false;

    public bool InDodge() => false;

    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(msg);
        if (MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public partial class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item.m_equipped);

    public bool IsTeleportable(bool allowAllItems)
    {
        if (allowAllItems) return true;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.m_shared.m_teleportable) return false;
        }
        return true;
    }
}

public partial class HitData
{
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

public partial class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Axes,
        Bows,
        Pickaxes,
        WoodCutting,
        Run,
        Farming,
        Cooking
    }

    public readonly Dictionary<SkillType, float> m_experience = new();

    /// <summary>
    /// Adds the raw factor to a running total; the game scales it by the skill's increase step and
    /// raises the skill level.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        m_experience.TryGetValue(skillType, out float current);
        m_experience[skillType] = current + factor;
    }
}

public partial class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    public int m_minToolTier;

    /// <summary>
    /// Subtracts the raw total damage with no resistances or hit effects; the game applies the
    /// object's damage modifiers first.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier) return;
        m_health -= hit.m_damage.GetTotalDamage();
        if (m_health <= 0f) Destroy(gameObject);
    }
}

public partial class CharacterDrop : MonoBehaviour
{
    public List<GameObject> m_drops = new();

    public void DropItems(Vector3 point)
    {
        foreach (GameObject drop in m_drops)
        {
            if (drop) Instantiate(drop, point + Vector3.up, Quaternion.identity);
        }
    }
}

public partial class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public bool m_dropped;
    public Vector3 m_velocity;
    bool m_dropItems;
    CharacterDrop m_characterDrop;
    float m_time;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Vector3 velocity, CharacterDrop characterDrop)
    {
        m_velocity = velocity;
        m_characterDrop = characterDrop;
        m_dropItems = characterDrop != null;
    }

    void Update()
    {
        m_time += Time.deltaTime;
        if (m_time >= m_ttl) DestroyNow();
    }

    void DestroyNow()
    {
        if (m_dropItems && m_characterDrop) m_characterDrop.DropItems(transform.position);
        m_dropItems = false;
        m_dropped = true;
        Destroy(gameObject);
    }
}

public partial class DropTable
{
    public List<GameObject> m_drops = new();
    public int m_amount = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList()
    {
        var result = new List<GameObject>();
        foreach (GameObject drop in m_drops)
        {
            for (int i = Game.ScaleDrops(drop, m_amount); i > 0; i--) result.Add(drop);
        }
        return result;
    }
}

public partial class Projectile : MonoBehaviour
{
    public Vector3 m_vel;
    public Character m_owner;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        m_ammo = ammo;
    }

    /// <summary>
    /// Moves in a straight line with no gravity and no hit checks, unlike the game's projectile.
    /// </summary>
    void Update() => transform.position += m_vel * Time.deltaTime;
}
