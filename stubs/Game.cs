// Stand-in for the game's own classes (global namespace): the item and recipe database, the
// networked prefabs, world keys, words, the map's pins, items, pieces, stations, creatures and the
// player, with the player's discovery played as the game plays it so that the plug-in's patches see
// it, and the inventory window's plain layout.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    // By prefab name.
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item != null && item.name == name);

    // By the item's name.
    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.FirstOrDefault(recipe => recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab != null && prefab.name == name);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private readonly HashSet<string> globalKeys = new HashSet<string>();

    private void Awake() => instance = this;

    public bool GetGlobalKey(string name) => globalKeys.Contains(name);

    public void SetGlobalKey(string name) => globalKeys.Add(name);
}

public class Localization
{
    public static Localization instance = new Localization();

    private readonly Dictionary<string, string> words = new Dictionary<string, string>();

    // A word for "$key".
    public void AddWord(string key, string word) => words[key] = word;

    // Each $token becomes its word; an unknown token stays as written.
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", match => words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    private List<PinData> m_pins = new List<PinData>();

    /// <summary>
    /// The game has many pin types; this stub has only the boss pin.
    /// </summary>
    public enum PinType
    {
        Boss
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
    }

    private void Awake() => instance = this;

    public void AddPin(PinType type, string name) => m_pins.Add(new PinData { m_name = name, m_type = type });
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;

        // The shared armor, plus armorPerLevel for each quality above 1.
        public float GetArmor() => m_shared.m_armor + Math.Max(m_quality - 1, 0) * m_shared.m_armorPerLevel;

        public enum ItemType
        {
            Material,
            Consumable,
            OneHandedWeapon,
            TwoHandedWeapon,
            TwoHandedWeaponLeft,
            Bow,
            Shield,
            Helmet,
            Chest,
            Legs,
            Shoulder,
            Ammo,
            AmmoNonEquipable,
            Tool
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public int m_maxQuality = 1;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public string m_ammoType = "";
            public HitData.DamageTypes m_damages;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public StatusEffect m_consumeStatusEffect;
            public Attack m_attack;
            public Attack m_secondaryAttack;
            public PieceTable m_buildPieces;
        }
    }
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + quality - 1;
}

public class Piece : MonoBehaviour
{
    // The pieces placed in the world.
    private static readonly List<Piece> placed = new List<Piece>();

    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_enabled = true;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public PieceCategory m_category;
    private Player m_placedBy;

    public enum ComfortGroup
    {
        None = 0,
        Fire,
        Bed
    }

    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        // m_amount at quality 1, m_amountPerLevel for each level above.
        public int GetAmount(int quality) => quality <= 1 ? m_amount : (quality - 1) * m_amountPerLevel;
    }

    public bool IsPlacedByPlayer() => m_placedBy != null;

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
        pieces.AddRange(placed.Where(piece => Vector3.Distance(piece.transform.position, p) < radius));

    // Puts the piece into the world at a position, as placed by that player.
    internal static void Place(Piece piece, Vector3 position, Player player)
    {
        piece.transform.position = position;
        piece.m_placedBy = player;
        if (!placed.Contains(piece)) placed.Add(piece);
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    private List<StationExtension> m_attachedExtensions = new List<StationExtension>();

    public int GetLevel() => 1 + m_attachedExtensions.Count;

    internal void Attach(StationExtension extension)
    {
        if (!m_attachedExtensions.Contains(extension)) m_attachedExtensions.Add(extension);
    }
}

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
}

public class Smelter : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}

public class SapCollector : MonoBehaviour
{
    public ItemDrop m_spawnItem;
    public GameObject m_mustConnectTo;
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class Trader : MonoBehaviour
{
    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();

    public class TradeItem
    {
        public ItemDrop m_prefab;
    }
}

public class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Chop = 8,
        Pickaxe = 16,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
        Poison = 256,
        Spirit = 512
    }

    public enum DamageModifier
    {
        Normal = 0,
        SlightlyResistant,
        Resistant,
        VeryResistant,
        Immune,
        SlightlyWeak,
        Weak,
        VeryWeak
    }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }
    }
}

public class StatusEffect
{
}

public class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_healthUpFront;
    public float m_healthOverTime;
    public float m_staminaUpFront;
    public float m_staminaOverTime;
}

public class Attack
{
    public float m_attackEitr;
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public HitData.DamageModifiers m_damageModifiers;
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();

    // Told after each change.
    internal Action m_onChanged;

    public List<ItemDrop.ItemData> GetAllItems() => items;

    public List<ItemDrop.ItemData> GetEquippedItems() => items.Where(item => item.m_equipped).ToList();

    // Stacks onto an item of the same name; returns the item that holds the amount.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        ItemDrop.ItemData item = items.FirstOrDefault(carried => carried.m_shared.m_name == shared.m_name);
        if (item != null) item.m_stack += amount;
        else items.Add(item = new ItemDrop.ItemData { m_shared = shared, m_stack = amount });
        m_onChanged?.Invoke();
        return item;
    }
}

public class Player : Humanoid
{
    private static readonly ItemDrop.ItemData.ItemType[] ArmorTypes =
    {
        ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest,
        ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder
    };

    private const float ExtensionReach = 5f;  // how far an extension looks for its station

    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private Dictionary<string, int> m_knownStations = new Dictionary<string, int>();

    // A change of the inventory makes each item's name a known material.
    private void Awake() => m_inventory.m_onChanged = OnInventoryChanged;

    private void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
        UpdateKnownRecipesList();
    }

    // The sum of the worn armor pieces.
    public float GetBodyArmor() =>
        m_inventory.GetEquippedItems().Where(item => ArmorTypes.Contains(item.m_shared.m_itemType)).Sum(item => item.GetArmor());

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);

    // Writes the line to the console, as the message would show it.
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {msg}");

    // The game reads the saved profile here; this stand-in keeps what the host has set.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
    }

    // Learns each enabled recipe whose materials are all known and whose station, if any, is known at
    // its level, and each piece of the hammer's table likewise.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateKnownRecipesList()
    {
        foreach (Recipe recipe in ObjectDB.instance.m_recipes.Where(recipe => recipe.m_enabled && recipe.m_item != null
                     && !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)).ToList())
            if (CanLearn(recipe.m_resources, recipe.m_craftingStation, recipe.GetRequiredStationLevel(1))) AddKnownRecipe(recipe);
        GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
        if (hammer == null) return;
        foreach (Piece piece in hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
                     .Select(prefab => prefab.GetComponent<Piece>()).Where(piece => piece.m_enabled && !m_knownRecipes.Contains(piece.m_name)).ToList())
            if (CanLearn(piece.m_resources, piece.m_craftingStation, 1)) AddKnownPiece(piece);
    }

    private bool CanLearn(Piece.Requirement[] resources, CraftingStation station, int level) =>
        resources.All(requirement => requirement.m_resItem == null || m_knownMaterial.Contains(requirement.m_resItem.m_itemData.m_shared.m_name))
        && (station == null || (m_knownStations.TryGetValue(station.m_name, out int known) && known >= level));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownRecipe(Recipe recipe) => m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownPiece(Piece piece) => m_knownRecipes.Add(piece.m_name);

    // Puts the piece into the world here. An extension attaches to the station of its kind nearby; a
    // station, or the level an extension raises it to, becomes known.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece)
    {
        Piece.Place(piece, transform.position, this);
        StationExtension extension = piece.GetComponent<StationExtension>();
        List<Piece> nearby = new List<Piece>();
        Piece.GetAllPiecesInRadius(transform.position, ExtensionReach, nearby);
        CraftingStation station = extension != null && extension.m_craftingStation != null
            ? nearby.Select(near => near.GetComponent<CraftingStation>())
                .FirstOrDefault(near => near != null && near.m_name == extension.m_craftingStation.m_name)
            : piece.GetComponent<CraftingStation>();
        if (station == null) return;
        if (extension != null) station.Attach(extension);
        m_knownStations.TryGetValue(station.m_name, out int level);
        m_knownStations[station.m_name] = Math.Max(level, station.GetLevel());
        UpdateKnownRecipesList();
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_player;
    public RectTransform m_crafting;
    public RectTransform m_container;
    public RectTransform m_splitDialog;
    private bool visible;
    private Container currentContainer;

    // Lays out plain windows on a 1920x1080 canvas.
    private void Awake()
    {
        instance = this;
        GameObject canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        RectTransform area = (RectTransform)canvas.transform;
        area.sizeDelta = new Vector2(1920f, 1080f);
        area.position = new Vector3(960f, 540f, 0f);
        m_player = Window("Player", area, -660f, 480f, 680f, 300f, typeof(Image));
        m_player.GetComponent<Image>().sprite = new Sprite { name = "panel_bkg" };
        RectTransform quickStack = Window("QuickStackButton", m_player, 0f, -4f, 120f, 36f);
        quickStack.anchorMin = quickStack.anchorMax = new Vector2(1f, 0f);
        quickStack.pivot = new Vector2(1f, 1f);
        m_crafting = Window("Crafting", area, -950f, 480f, 280f, 700f);
        Window("Title", m_crafting, 0f, 0f, 280f, 40f, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().font =
            new TMP_FontAsset { name = "InventoryFont" };
        m_container = Window("Container", area, -660f, 120f, 680f, 300f);
        m_container.gameObject.SetActive(false);
        m_splitDialog = Window("SplitDialog", area, -200f, 100f, 400f, 200f);
        m_splitDialog.gameObject.SetActive(false);
    }

    // A window whose top-left corner sits at (x, y) from its parent's centre.
    private static RectTransform Window(string name, RectTransform parent, float x, float y, float width, float height,
        params Type[] components)
    {
        RectTransform window = (RectTransform)new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray()).transform;
        window.SetParent(parent, false);
        window.pivot = new Vector2(0f, 1f);
        window.anchoredPosition = new Vector2(x, y);
        window.sizeDelta = new Vector2(width, height);
        return window;
    }

    public static bool IsVisible() => instance != null && instance.visible;

    public bool IsContainerOpen() => currentContainer != null;

    // Opens the inventory, with a container beside it when one is given.
    public void Show(Container container)
    {
        visible = true;
        currentContainer = container;
        m_container.gameObject.SetActive(container != null);
    }

    public void Hide()
    {
        visible = false;
        currentContainer = null;
        m_container.gameObject.SetActive(false);
    }
}
