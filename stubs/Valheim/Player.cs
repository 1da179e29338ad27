// Stand-in for the game's characters, the player, items and the inventory (Character, Humanoid,
// Player, Tameable, Procreation, MonsterAI, ItemDrop and its item data, Inventory, status effects)
// (assembly_valheim). Characters join a plain list in Awake; items are made from ObjectDB's prefabs;
// the only equipment slot is the trinket's.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public float m_health = 100f;
    public Transform m_eye;
    public Rigidbody m_body;
    public float m_maxAirAltitude;
    internal bool m_tamed;

    protected virtual void Awake()
    {
        if (m_body == null) m_body = GetComponent<Rigidbody>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public bool IsDead() => m_health <= 0f;
    public bool IsTamed() => m_tamed;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_trinketItem;
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Puts a trinket into the trinket slot; other kinds have no slot here.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trinket) return false;
        m_trinketItem = item;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null && m_trinketItem == item) m_trinketItem = null;
    }

    /// <summary>Takes the amount out of the inventory and lays it on the ground in front.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || item.m_dropPrefab == null || !inventory.Take(item, amount)) return false;
        if (m_trinketItem == item && !inventory.GetAllItems().Contains(item)) m_trinketItem = null;
        var go = Object.Instantiate(item.m_dropPrefab, transform.position + transform.forward + Vector3.up * 0.5f, transform.rotation);
        var data = item.Clone();
        data.m_stack = amount;
        go.GetComponent<ItemDrop>().m_itemData = data;
        return true;
    }

    /// <summary>Moves a lying item into the inventory.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        m_inventory.Add(drop.m_itemData);
        Object.Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public CraftingStation m_currentStation;
    public bool m_godMode;
    public bool m_ghostMode;
    public float m_lookPitch;
    private long m_playerID = 1L;
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    /// <summary>The host marks its player as the local one.</summary>
    public static void SetLocal(Player p) => m_localPlayer = p;

    protected override void Awake()
    {
        base.Awake();
        if (m_localPlayer == null) m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_name;
    public bool IsTeleporting() => false;

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    /// <summary>Turns the body to look along the direction, level.</summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(dir);
    }

    public void UpdateEyeRotation()
    {
        if (m_eye != null) m_eye.rotation = transform.rotation * Quaternion.Euler(m_lookPitch, 0f, 0f);
    }

    /// <summary>Whether the player uses the recipe's station (by name), at the level this quality needs
    /// when checkLevel is set; a recipe without a station needs none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        var need = recipe.m_craftingStation;
        if (need == null) return true;
        var cur = m_currentStation;
        if (cur == null || cur.m_name != need.m_name) return false;
        return !checkLevel || cur.GetLevel() >= recipe.StationLevelFor(qualityLevel);
    }

    /// <summary>Whether the inventory holds every material the recipe takes at this quality.</summary>
    public bool HaveRequirements(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (var req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            int need = req.GetAmount(qualityLevel) * amount;
            if (need > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var req in requirements)
        {
            if (req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    /// <summary>Learns the materials in the inventory, then every recipe whose first-level materials are all
    /// known.</summary>
    public void UpdateKnownRecipesList()
    {
        foreach (var item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
        if (ObjectDB.instance == null) return;
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || recipe.m_item == null) continue;
            bool known = true;
            foreach (var req in recipe.m_resources)
                if (req.m_resItem != null && req.m_amount > 0 && !m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name))
                    known = false;
            if (known) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
        }
    }

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
}

public class Tameable : MonoBehaviour
{
    public void Tame()
    {
        var c = GetComponent<Character>();
        if (c != null) c.m_tamed = true;
    }
}

public class Procreation : MonoBehaviour
{
    public float m_totalCheckRange = 10f;
    public float m_partnerCheckRange = 3f;
    public int m_maxCreatures = 4;
}

public class MonsterAI : MonoBehaviour
{
    public float m_consumeSearchRange = 5f;
    private GameObject m_follow;

    public void SetFollowTarget(GameObject go) => m_follow = go;
}

public class StatusEffect : ScriptableObject { }

public class SE_Rested : StatusEffect
{
    /// <summary>One, plus the comfort of the pieces within 10 m: the best of each comfort group, and every
    /// piece of no group.</summary>
    public static int CalculateComfortLevel(Player player)
    {
        var near = new List<Piece>();
        Piece.GetAllComfortPiecesInRadius(player.transform.position, 10f, near);
        var best = new Dictionary<Piece.ComfortGroup, int>();
        int level = 1;
        foreach (var piece in near)
        {
            if (piece.m_comfortGroup == Piece.ComfortGroup.None) { level += piece.GetComfort(); continue; }
            best.TryGetValue(piece.m_comfortGroup, out int had);
            best[piece.m_comfortGroup] = Mathf.Max(had, piece.GetComfort());
        }
        foreach (int c in best.Values) level += c;
        return level;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [System.Serializable]
    public class ItemData
    {
        public enum ItemType { None, Chest, Utility, Trinket }

        [System.Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_maxAdrenaline;
            public StatusEffect m_fullAdrenalineSE;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public bool m_useDurability;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_movementModifier;
            public bool m_teleportable = true;
            public int m_value;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;

        /// <summary>A copy of this item; the shared data stays shared.</summary>
        internal ItemData Clone() => (ItemData)MemberwiseClone();

        /// <summary>The item's localized name and description.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool compact = false)
        {
            var loc = Localization.instance;
            return loc.Localize(item.m_shared.m_name) + "\n" + loc.Localize(item.m_shared.m_description);
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>A new item copied from ObjectDB's prefab of that name; null when there is none.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false, bool hidden = false)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_durability = item.m_shared.m_maxDurability;
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        return item;
    }

    internal void Add(ItemDrop.ItemData item) => m_inventory.Add(item);

    /// <summary>Takes an amount off this item's stack, removing it when none is left.</summary>
    internal bool Take(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>How many of the named item (by its name token) there are, of that quality or any (-1).</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) n += item.m_stack;
        return n;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = 0; i < m_inventory.Count && amount > 0; i++)
        {
            var item = m_inventory[i];
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.RemoveAt(i--);
        }
    }
}
