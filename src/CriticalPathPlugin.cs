/*
 * Shows a panel of suggested next steps beside the inventory window. It reads the player's known
 * materials, known stations, inventory and nearby containers, picks the next undefeated boss and
 * what the player still lacks for it, and offers crafting, building, gathering, food, armor,
 * comfort and station suggestions. Harmony patches on Player record placed pieces and newly
 * learned recipes and pieces in the player's custom data, and set a shared dirty flag. Update then
 * rebuilds the text through Refresh, and LateUpdate creates, shows or hides, and positions the
 * panel. Refresh builds a fresh Plan each time, and every goal helper asks that Plan's Planner how
 * to make or gather an item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CriticalPath;

/// <summary>
/// The GUID here is also the Harmony instance id in Awake, where PatchAll on this type applies
/// every patch method declared below.
/// </summary>
[BepInPlugin("com.seltavel.criticalpath", "CriticalPath", "0.1.8")]
public class CriticalPathPlugin : BaseUnityPlugin
{
    // ---------- Configuration ----------

    private const string BuiltKey = "seltavel.criticalpath.built";

    /// <summary>
    /// Custom-data key for the recent unlock list, written by PathRules.FormatUnlocks and read by
    /// ParseUnlocks. Each entry pairs an unlocked name with the discovery that caused it.
    /// </summary>
    private const string UnlocksKey = "seltavel.criticalpath.unlocks";

    /// <summary>
    /// Prefab name of the item whose build-piece table HammerPieces reads. If no item has this
    /// name, no hammer pieces are offered anywhere.
    /// </summary>
    private const string BuildTool = "Hammer";

    // ---------- Panel layout ----------

    private const float Padding = 14f;
    /// <summary>
    /// Vertical space between the inventory windows and the panel. PlacePanel also uses it as the
    /// horizontal gap when the panel moves beside the windows.
    /// </summary>
    private const float Gap = 16f;
    private const float FontSize = 20f;
    /// <summary>
    /// Colour of the panel's own Image, drawn under any borrowed frame artwork and the only backing
    /// when no artwork is found.
    /// </summary>
    private static readonly Color PanelBacking = new Color(0.09f, 0.08f, 0.06f, 0.9f);

    /// <summary>
    /// Child looked up by this name under the player inventory window. When it exists and is
    /// active, the panel is pushed below it.
    /// </summary>
    private const string QuickStackButton = "QuickStackButton";

    /// <summary>
    /// Subtracted from Gap when placing the panel under the quick-stack button. The panel top then
    /// lands at the button's bottom minus 6, since 16 - 6 is added and then 16 is taken off again.
    /// </summary>
    private const float ButtonGap = 6f;

    /// <summary>
    /// While the inventory is open, the suggestions are rebuilt at most this often unless a change
    /// marks them dirty. While it is closed, only the dirty flag triggers a rebuild.
    /// </summary>
    private const float RefreshSeconds = 2f;
    /// <summary>
    /// Radius in world units around the player within which pieces count as built, containers count
    /// as stock, and stations are offered upgrades.
    /// </summary>
    private const float ScanRadius = 40f;

    /// <summary>
    /// Weights used by FoodValue. A food with 20 health, 30 stamina and 40 eitr scores 20 + 15 =
    /// 35, or 55 for a player carrying an eitr weapon.
    /// </summary>
    private const float StaminaWorth = 0.5f;
    private const float EitrWorth = 0.5f;

    /// <summary>
    /// Reflection accessor for the player's private station table, keyed by station name with an
    /// integer value. Done, StationUpgrades, Knowledge and Plan all read it.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, Dictionary<string, int>> KnownStations =
        AccessTools.FieldRefAccess<Player, Dictionary<string, int>>("m_knownStations");

    /// <summary>
    /// Reflection accessor for the minimap's private pin list, which Located scans for boss pins.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
        AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

    /// <summary>
    /// Reflection accessor for the set of material names the player has discovered. The planner's
    /// Known set and the new-material messages are built from it.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownMaterial =
        AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownMaterial");

    /// <summary>
    /// Gathering rules. Each entry names a tool prefab, the material prefab it unlocks, the text
    /// for where to find that material, and a boss prefab that must be defeated first (empty for
    /// none). Plan opens a gate only when both prefabs resolve and that boss is down. Each open
    /// gate becomes a Planner.Gathers entry from material to tool.
    /// </summary>
    private static readonly Gate[] Gates =
    {
        new Gate("PickaxeAntler", "CopperOre", "Mine copper deposits in the Black Forest", ""),
        new Gate("PickaxeAntler", "TinOre", "Mine tin on the Black Forest's shores", ""),
        new Gate("PickaxeAntler", "IronScrap", "Dig up muddy scrap piles in the Swamp's sunken crypts", "gd_king"),
        new Gate("PickaxeIron", "SilverOre", "Mine the silver veins the wishbone finds in the Mountains", "Bonemass")
    };

    /// <summary>
    /// Bosses in the order NextBoss checks them; the first undefeated one becomes the goal. Each
    /// entry gives the armor target, a fighting hint, the damage type to resist (NoResistance for
    /// none), how a shield helps, and the offerings to bring. Initializers override the ranged
    /// flag, the resist wording and the find text.
    /// </summary>
    private static readonly Boss[] Bosses =
    {
        new Boss("Eikthyr", 6f, "It charges, and its lightning strikes around it.", NoResistance, ShieldUse.Parry,
            new Need("TrophyDeer", 2, "Hunted from deer in the Meadows")),
        new Boss("gd_king", 18f, "Fire hurts it most, and its pillars shelter you from its vines.", NoResistance, ShieldUse.Parry,
            new Need("AncientSeed", 3, "Taken from greydwarf nests in the Black Forest")),
        new Boss("Bonemass", 24f, "Blunt damage hurts it most.", HitData.DamageType.Poison, ShieldUse.Strongest,
            new Need("WitheredBone", 10, "Found in the sunken crypts of the Swamp")) { ResistAgainst = "its poison" },
        new Boss("Dragon", 42f, "Fight it from range while it flies.", HitData.DamageType.Frost, ShieldUse.None,
            new Need("DragonEgg", 3, "Taken from nests on Mountain peaks")) { Ranged = true, ResistAgainst = "its frost breath" },
        new Boss("GoblinKing", 60f, "It stays in place while it casts.", HitData.DamageType.Fire, ShieldUse.Strongest,
            new Need("GoblinTotem", 5, "Taken from fuling villages in the Plains")) { ResistAgainst = "its fire" },
        new Boss("SeekerQueen", 78f, "It waits behind a sealed door.", NoResistance, ShieldUse.Parry,
            new Need("DvergrKey", 1, "Crafted from fragments found in the infested mines"))
        {
            Find = "Open the sealed door of an infested citadel in the Mistlands."
        }
    };

    /// <summary>
    /// Zero cast to the damage-type enum marks a boss with nothing to resist. NextBoss then sets
    /// Have to 0, and Candidates asks for no resistance goal.
    /// </summary>
    private const HitData.DamageType NoResistance = 0;

    // By prefab: where a part for a crafted boss offering is found.
    private static readonly Dictionary<string, string> FoundParts = new Dictionary<string, string>
    {
        { "DvergrKeyFragment", "Found in the infested mines of the Mistlands" }
    };

    /// <summary>
    /// One journey per listed boss, in the same order as Bosses. Each gives the biome, the key
    /// steps JourneyGoals suggests in listed order, and where the biome's items are found, by
    /// prefab. WhereToFind walks from a journey back to the first, so later journeys can point to
    /// earlier finds. Names fills in the {Prefab} placeholders in the text.
    /// </summary>
    private static readonly Journey[] Journeys =
    {
        new Journey("Eikthyr", "Meadows",
            new Step[]
            {
                new Step("piece_workbench", "Crafts your first tools and weapons."),
                new Step("Bow", "Hunts deer from range.")
            },
            new Dictionary<string, string>
            {
                { "TrophyDeer", "Hunted from {Deer} in the Meadows" },
                { "Flint", "Picked up along the Meadows' shores" }
            }),
        new Journey("gd_king", "Black Forest",
            new Step[]
            {
                new Step("PickaxeAntler", "Mines copper and tin."),
                new Step("smelter", "Smelts ore into metal."),
                new Step("forge", "Crafts metal tools and armor.")
            },
            new Dictionary<string, string>
            {
                { "HardAntler", "Dropped by {Eikthyr}" },
                { "AncientSeed", "Taken from greydwarf nests in the Black Forest" },
                { "SurtlingCore", "Found in the Black Forest's burial chambers" }
            }),
        new Journey("Bonemass", "Swamp",
            new Step[]
            {
                new Step("Iron", "The metal for stronger tools and armor."),
                new Step("MaceIron", "Its blunt damage hurts the Swamp's boss most.")
            },
            new Dictionary<string, string>
            {
                { "CryptKey", "Dropped by {gd_king}" },
                { "WitheredBone", "Found in the sunken crypts of the Swamp" }
            }),
        new Journey("Dragon", "Mountains",
            new Step[]
            {
                new Step("PickaxeIron", "Mines silver."),
                new Step("ArmorWolfChest", "Armor made from wolf pelts.")
            },
            new Dictionary<string, string>
            {
                { "Wishbone", "Dropped by {Bonemass}" },
                { "WolfPelt", "Hunted from {Wolf} in the Mountains" },
                { "DragonEgg", "Taken from nests on Mountain peaks" }
            }),
        new Journey("GoblinKing", "Plains",
            new Step[]
            {
                new Step("BlackMetal", "Smelted from scrap for stronger gear."),
                new Step("ArrowNeedle", "Strong arrows for fighting from range.")
            },
            new Dictionary<string, string>
            {
                { "DragonTear", "Dropped by {Dragon}" },
                { "BlackMetalScrap", "Dropped by {Goblin} in the Plains" },
                { "GoblinTotem", "Taken from fuling villages in the Plains" }
            }),
        new Journey("SeekerQueen", "Mistlands",
            new Step[]
            {
                new Step("blackforge", "Crafts the Mistlands' metal gear."),
                new Step("piece_magetable", "Crafts magic gear.")
            },
            new Dictionary<string, string>
            {
                { "YagluthDrop", "Dropped by {GoblinKing}" },
                { "DvergrKeyFragment", "Found in the infested mines of the Mistlands" }
            })
    };

    /// <summary>
    /// Find text for a boss with none of its own. It is shown when the boss is ready but no boss
    /// pin for it is on the map.
    /// </summary>
    private const string DefaultFind = "Read a Vegvisir to mark its altar on the map.";
    /// <summary>
    /// Ammo count a boss needs when none is set. The ranged goal, the weakness-ammo goal and the
    /// panel's bow line all use it.
    /// </summary>
    private const int DefaultArrows = 20;

    /// <summary>
    /// Damage types checked against a boss's modifiers to list its weaknesses. RangedGoal also sums
    /// them for an ammo's total damage.
    /// </summary>
    private static readonly HitData.DamageType[] DamageKinds =
    {
        HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce,
        HitData.DamageType.Chop, HitData.DamageType.Pickaxe, HitData.DamageType.Fire,
        HitData.DamageType.Frost, HitData.DamageType.Lightning, HitData.DamageType.Poison,
        HitData.DamageType.Spirit
    };

    /// <summary>
    /// Item types treated as weapons. An entry with an ammo type counts as a launcher, and one
    /// without counts as melee.
    /// </summary>
    private static readonly HashSet<ItemDrop.ItemData.ItemType> WeaponTypes = new HashSet<ItemDrop.ItemData.ItemType>
    {
        ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon,
        ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft, ItemDrop.ItemData.ItemType.Bow
    };

    // Used for bosses found by their boss flag rather than listed.
    private const float LaterBossArmor = 96f;

    /// <summary>
    /// Hint for an unlisted boss. Such a boss has no offering list, so nothing is tracked as still
    /// to bring for it.
    /// </summary>
    private const string LaterBossHint = "Its altar says what to offer.";

    /// <summary>
    /// The equipment slots ArmorGoals checks, one worn item per slot. The index into this array is
    /// the slot number handed to PathRules.KeyArmor.
    /// </summary>
    private static readonly ItemDrop.ItemData.ItemType[] ArmorSlots =
    {
        ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest,
        ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder
    };

    // Keys already reported, so each warning is logged once.
    private static readonly HashSet<string> MissingItems = new HashSet<string>();

    /// <summary>
    /// Set in Awake and used by the static helpers and patches, which run without an instance.
    /// </summary>
    private static ManualLogSource log;

    /// <summary>
    /// Config entries bound in Awake. Refresh reads Suggestions and Notify on each rebuild, and
    /// BeforeRecipeCheck reads MaterialUses before explaining new materials.
    /// </summary>
    private static ConfigEntry<int> suggestionCount;
    private static ConfigEntry<bool> notify;
    private static ConfigEntry<bool> materialUses;

    /// <summary>
    /// How many uses a new-material message names before the rest are only counted. With 8 uses it
    /// lists 5 and adds " and 3 more".
    /// </summary>
    private const int MaxUses = 5;

    /// <summary>
    /// Latest new-material note, appended at the foot of the panel until a later material replaces
    /// it or a player load clears it.
    /// </summary>
    private static string lastMaterial = "";

    // ---------- Runtime state ----------

    private static bool dirty;
    /// <summary>
    /// The discovery found just before a recipe check, stored with any unlock recorded while it is
    /// set. AfterRecipeCheck clears it.
    /// </summary>
    private static string lastCause = "";
    /// <summary>
    /// The player last loaded. The recipe-check patches ignore any other player.
    /// </summary>
    private static Player seenPlayer;
    /// <summary>
    /// Knowledge snapshot taken at load and after each recipe check, so the next check can tell
    /// what is new.
    /// </summary>
    private static HashSet<string> seenKnowledge = new HashSet<string>();

    /// <summary>
    /// Rich text for the panel, rebuilt by Refresh. It is null while there is no local player,
    /// which keeps the panel hidden.
    /// </summary>
    private string panelText;
    /// <summary>
    /// Id of the top suggestion last shown. It is null after the player is gone, so the first
    /// rebuild after that sends no notification.
    /// </summary>
    private string shownTop;
    /// <summary>
    /// Unscaled time after which an open inventory triggers another rebuild.
    /// </summary>
    private float nextRefresh;
    /// <summary>
    /// Created in LateUpdate the first time the panel should be visible, and reused after that.
    /// </summary>
    private RectTransform panel;
    private TMP_Text panelLabel;

    /// <summary>
    /// Maps an item name to the localized name of a trader that sells it. It is filled on the first
    /// lookup that reaches the traders and kept afterward.
    /// </summary>
    private static Dictionary<string, string> traderItems;

    // m_attachedExtensions is not a public field in this build of the game.
    private static readonly AccessTools.FieldRef<CraftingStation, List<StationExtension>> AttachedExtensions =
        AccessTools.FieldRefAccess<CraftingStation, List<StationExtension>>("m_attachedExtensions");

    // Replaces {Prefab} with the localized name of the creature or piece it names.
    private static string Names(string text) =>
        Regex.Replace(text, @"\{(\w+)\}", match =>
        {
            // Each placeholder is looked up among the scene prefabs, and a Character name is used
            // before a Piece name. An unknown prefab is warned about once and left as its bare
            // name, so {Deer} becomes the deer's localized name or just "Deer".
            GameObject prefab = ZNetScene.instance.GetPrefab(match.Groups[1].Value);
            Character character = prefab != null ? prefab.GetComponent<Character>() : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (character != null) return Localized(character.m_name);
            if (piece != null) return Localized(piece.m_name);
            // The "name:" prefix keeps these warnings apart from other MissingItems keys, which
            // are bare prefab names or carry other prefixes.
            if (MissingItems.Add("name:" + match.Groups[1].Value))
                log.LogWarning("No creature or piece named " + match.Groups[1].Value);
            return match.Groups[1].Value;
        });

    /// <summary>
    /// Binds the three settings and applies the Harmony patches declared on this class. log is set
    /// first because the static patches and helpers write to it.
    /// </summary>
    private void Awake()
    {
        log = Logger;
        suggestionCount = Config.Bind("General", "Suggestions", 3,
            new ConfigDescription("How many suggestions the panel shows.", new AcceptableValueRange<int>(1, 6)));
        notify = Config.Bind("General", "Notify", true,
            "Show a top-left message when the top suggestion changes.");
        materialUses = Config.Bind("General", "MaterialUses", true,
            "When you pick up a material for the first time, show what it is used for.");
        new Harmony("com.seltavel.criticalpath").PatchAll(typeof(CriticalPathPlugin));
    }

    /// <summary>
    /// Without a local player or an item database, the panel text and the last top id are cleared,
    /// so LateUpdate hides the panel and the next top change sends no message.
    /// </summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null)
        {
            panelText = null;
            shownTop = null;
            return;
        }
        bool open = InventoryGui.IsVisible();
        if (!(dirty || (open && Time.unscaledTime >= nextRefresh))) return;
        // Either trigger resets both the flag and the timer, so a dirty rebuild also pushes the
        // next timed one RefreshSeconds away.
        dirty = false;
        nextRefresh = Time.unscaledTime + RefreshSeconds;
        Refresh(player);
    }

    /// <summary>
    /// The panel shows only while the inventory is open with text to show, no split dialog up and
    /// no container open. It is placed again on every visible frame because its height follows the
    /// text.
    /// </summary>
    private void LateUpdate()
    {
        InventoryGui gui = InventoryGui.instance;
        bool visible = panelText != null && gui != null && InventoryGui.IsVisible()
            && !Splitting(gui) && !gui.IsContainerOpen();
        // Until the panel exists there is nothing to hide, so an invisible frame returns without
        // creating it.
        if (panel == null)
        {
            if (!visible) return;
            CreatePanel(gui);
        }
        // SetActive is called only on a change, since this runs every frame.
        if (panel.gameObject.activeSelf != visible) panel.gameObject.SetActive(visible);
        if (!visible) return;
        panelLabel.text = panelText;
        PlacePanel(gui);
    }

    // Splitting a stack opens a dialog of its own.
    private static bool Splitting(InventoryGui gui) =>
        gui.m_splitDialog != null && gui.m_splitDialog.gameObject.activeInHierarchy;

    // ---------- Display ----------

    private void CreatePanel(InventoryGui gui)
    {
        // Builds the panel under the root canvas of the crafting window. It has a backing Image, a
        // stretched child frame that copies the inventory's background artwork when one is found,
        // and a TextMeshPro label inset by Padding that borrows a font from the crafting window.
        Canvas canvas = gui.m_crafting.GetComponentInParent<Canvas>().rootCanvas;
        GameObject holder = new GameObject("CriticalPathPanel", typeof(RectTransform), typeof(Image));
        panel = (RectTransform)holder.transform;
        panel.SetParent(canvas.transform, false);
        // Centre anchors make anchoredPosition relative to the canvas centre, which PlacePanel
        // matches by subtracting bounds.center. The top-left pivot lets PlacePanel position the
        // panel by its top-left corner.
        panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
        panel.pivot = new Vector2(0f, 1f);
        Image backing = holder.GetComponent<Image>();
        backing.color = PanelBacking;
        // None of the panel's images or text take raycasts, so clicks pass through to whatever
        // lies beneath.
        backing.raycastTarget = false;

        // The player inventory's artwork is tried first, then the crafting window's.
        Image artwork = Background(gui.m_player) ?? Background(gui.m_crafting);
        if (artwork != null)
        {
            GameObject frame = new GameObject("Frame", typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)frame.transform;
            rect.SetParent(panel, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            Image image = frame.GetComponent<Image>();
            image.sprite = artwork.sprite;
            image.type = artwork.type;
            image.pixelsPerUnitMultiplier = artwork.pixelsPerUnitMultiplier;
            image.color = artwork.color;
            // The material is copied only when it differs from the artwork's default, so the new
            // image otherwise keeps its own default material.
            if (artwork.material != artwork.defaultMaterial) image.material = artwork.material;
            image.raycastTarget = false;
            log.LogInfo($"Panel artwork from {artwork.name} ({artwork.sprite.name}, colour {artwork.color})");
        }
        else log.LogInfo("No panel artwork found; using a plain backing");

        GameObject textHolder = new GameObject("Text", typeof(RectTransform));
        // The holder stays inactive while the label is configured and is switched on at the end,
        // so the label is first enabled with its font and settings in place.
        textHolder.SetActive(false);
        RectTransform textRect = (RectTransform)textHolder.transform;
        textRect.SetParent(panel, false);
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(Padding, Padding);
        textRect.offsetMax = new Vector2(-Padding, -Padding);
        TextMeshProUGUI label = textHolder.AddComponent<TextMeshProUGUI>();
        // The first text under the crafting window that has a font, inactive ones included.
        // Without one, the label keeps TextMeshPro's default font.
        TMP_Text borrowed = gui.m_crafting.GetComponentsInChildren<TMP_Text>(true)
            .FirstOrDefault(text => text.font != null);
        if (borrowed != null)
        {
            label.font = borrowed.font;
            log.LogInfo($"Panel font {borrowed.font.name}");
        }
        label.fontSize = FontSize;
        label.richText = true;
        label.enableWordWrapping = true;
        label.alignment = TextAlignmentOptions.TopLeft;
        label.color = Color.white;
        label.raycastTarget = false;
        textHolder.SetActive(true);
        panelLabel = label;
    }

    /// <summary>
    /// Picks the largest mostly opaque image with a sprite under a window. It prefers one whose
    /// name contains "bkg" or "background", then falls back to the largest of any name, and returns
    /// null if no image has a sprite and alpha above 0.5.
    /// </summary>
    private static Image Background(RectTransform window) =>
        window.GetComponentsInChildren<Image>(true)
            .Where(image => image.sprite != null && image.color.a > 0.5f)
            .OrderByDescending(image => image.rectTransform.rect.width * image.rectTransform.rect.height)
            .Where(image => image.name.ToLowerInvariant().Contains("bkg") || image.name.ToLowerInvariant().Contains("background"))
            .FirstOrDefault()
        ?? window.GetComponentsInChildren<Image>(true)
            .Where(image => image.sprite != null && image.color.a > 0.5f)
            .OrderByDescending(image => image.rectTransform.rect.width * image.rectTransform.rect.height)
            .FirstOrDefault();

    /// <summary>
    /// The panel takes the player inventory's width and sits below the lowest of the inventory, an
    /// active container window and an active quick-stack button. If it would run off the canvas
    /// bottom, it moves right of both windows when that fits, and it is then clamped to stay on the
    /// canvas vertically either way.
    /// </summary>
    private void PlacePanel(InventoryGui gui)
    {
        RectTransform canvas = (RectTransform)panel.parent;
        Rect player = LocalRect(canvas, gui.m_player);
        // Below the window, and below the quick-stack button when it is shown.
        float bottom = player.yMin;
        if (gui.m_container != null && gui.m_container.gameObject.activeInHierarchy)
            bottom = Mathf.Min(bottom, LocalRect(canvas, gui.m_container).yMin);
        RectTransform quickStack = (RectTransform)gui.m_player.Find(QuickStackButton);
        if (quickStack != null && quickStack.gameObject.activeInHierarchy)
            bottom = Mathf.Min(bottom, LocalRect(canvas, quickStack).yMin + Gap - ButtonGap);

        float width = player.width;
        // Height is the label's preferred height at the inner width, plus padding above and below.
        // A 500-wide inventory wraps text into 472, and 300 units of text make a panel 328 tall.
        float height = panelLabel.GetPreferredValues(panelText, width - Padding * 2, 0f).y + Padding * 2;
        Rect bounds = canvas.rect;
        // Top-left corner, Gap below the lowest edge found.
        Vector2 at = new Vector2(player.xMin, bottom - Gap);
        if (at.y - height < bounds.yMin)
        {
            // No room below, so beside both windows, wherever there is room.
            float right = player.xMax;
            if (gui.m_container != null && gui.m_container.gameObject.activeInHierarchy)
                right = Mathf.Max(right, LocalRect(canvas, gui.m_container).xMax);
            // Beside the windows, the panel's top aligns with the inventory's top. If the side
            // doesn't fit either, the panel stays below at the inventory's x.
            if (right + Gap + width <= bounds.xMax) at = new Vector2(right + Gap, player.yMax);
            // The top can go no lower than the canvas bottom plus the height and no higher than
            // the canvas top, so a panel that fits nowhere is pushed up over the windows.
            at.y = Mathf.Clamp(at.y, bounds.yMin + height, bounds.yMax);
        }
        panel.sizeDelta = new Vector2(width, height);
        panel.anchoredPosition = at - bounds.center;
    }

    /// <summary>
    /// Converts a window's world corners into the canvas's local space. Only the bottom-left and
    /// top-right corners are used, which gives the window's extent as long as it is not rotated.
    /// </summary>
    private static Rect LocalRect(RectTransform canvas, RectTransform window)
    {
        Vector3[] corners = new Vector3[4];
        window.GetWorldCorners(corners); // bottom-left, top-left, top-right, bottom-right
        Vector2 bottomLeft = canvas.InverseTransformPoint(corners[0]);
        Vector2 topRight = canvas.InverseTransformPoint(corners[2]);
        return Rect.MinMaxRect(bottomLeft.x, bottomLeft.y, topRight.x, topRight.y);
    }

    // ---------- Picking the next step ----------

    private void Refresh(Player player)
    {
        // Records player-placed pieces within ScanRadius as built, then counts stock across the
        // inventory and nearby containers. It picks the boss goal and has PathRules choose up to
        // the configured number of candidates. A ready boss with no map pin gets a Find entry put
        // first, and the list is cut back to the count.
        List<Piece> nearby = new List<Piece>();
        Piece.GetAllPiecesInRadius(player.transform.position, ScanRadius, nearby);
        RecordNearbyPieces(player, nearby);
        // NextBoss and every goal helper read this one stock map, keyed by item name.
        Dictionary<string, int> stock = Stock(player, nearby);

        BossGoal boss = NextBoss(player, stock);
        List<Suggestion> suggestions = PathRules.Choose(Candidates(player, stock, boss, nearby), suggestionCount.Value);
        if (boss != null && boss.Ready && !boss.Located)
        {
            // Detail is set to empty because PanelText reads Detail.Length for every suggestion.
            suggestions.Insert(0, new Suggestion { Id = "find:" + boss.Name, Name = "Find " + boss.Name, Reason = boss.Find, Detail = "" });
            suggestions = suggestions.Take(suggestionCount.Value).ToList();
        }
        panelText = PanelText(suggestions, boss);

        // An empty list gives an empty top id. It still replaces shownTop but sends no message,
        // because the count check fails.
        string top = suggestions.Count > 0 ? suggestions[0].Id : "";
        if (shownTop != null && top != shownTop && suggestions.Count > 0)
        {
            log.LogInfo("Next: " + string.Join(", ",
                suggestions.Select(s => s.Name + " (" + s.Reason + ")").ToArray()));
            if (notify.Value) player.Message(MessageHud.MessageType.TopLeft, "Critical Path: " + suggestions[0].Name);
        }
        shownTop = top;
    }

    /// <summary>
    /// Builds the panel's rich text: a title, a status line for the boss goal, then each
    /// suggestion's name, reason and optional detail separated by blank lines, then the latest
    /// new-material note. A ready goal shows its hint. Otherwise each unmet need is spelled out
    /// from the flags Candidates set.
    /// </summary>
    private static string PanelText(List<Suggestion> suggestions, BossGoal goal)
    {
        StringBuilder text = new StringBuilder("<b>Critical Path</b>");
        // Armor is floored for display, so 23.7 against a 24 target reads "Armor 23/24", followed
        // by whatever rating PathRules.ArmorRating gives.
        string protection = goal != null
            ? $" Armor {Mathf.FloorToInt(goal.Armor)}/{goal.TargetArmor} ({PathRules.ArmorRating(goal.Armor, goal.TargetArmor)})."
            : "";
        if (goal != null && goal.Ready)
        {
            text.Append("\n<color=#ffcc66>Ready for ").Append(goal.Name)
                .Append(goal.Located ? ". Go fight it.</color>" : ". Find it next.</color>")
                .Append(protection);
            text.Append("\n").Append(goal.Hint);
        }
        else if (goal != null)
        {
            text.Append("\nNext boss: ").Append(goal.Name).Append(".").Append(protection);
            // The resistance is printed as the lowercased enum name, so Poison reads "Needs poison
            // resistance."
            if (!goal.Resisted) text.Append(" Needs ").Append(goal.Resist.ToString().ToLowerInvariant()).Append(" resistance.");
            if (!goal.Shooting) text.Append(" Needs a bow and ").Append(goal.Arrows).Append(" arrows.");
            // A Strongest boss asks for a stronger shield, and a Parry boss for any shield.
            if (!goal.Shielded) text.Append(goal.Shield == ShieldUse.Strongest ? " Needs a stronger shield." : " Needs a shield.");
            if (!goal.Armed) text.Append(" Needs a weapon that deals ").Append(WeakText(goal)).Append(".");
            // Each shortfall reads as the count still missing and the localized item name, so 6
            // withered bones short reads "6" followed by the bone's name.
            if (goal.Missing.Count > 0)
                text.Append(" Still to bring: ").Append(string.Join(", ",
                    goal.Missing.Select(missing => missing.Short + " " + Localized(missing.Item)).ToArray())).Append(".");
        }
        // The explore line appears only when there are no suggestions and no ready boss.
        if (suggestions.Count == 0 && (goal == null || !goal.Ready))
            text.Append("\nNothing new to make right now. Explore further.");
        foreach (Suggestion suggestion in suggestions)
        {
            text.Append("\n\n<color=#ffcc66>").Append(suggestion.Name).Append("</color>");
            text.Append("\n").Append(suggestion.Reason);
            if (suggestion.Detail.Length > 0) text.Append("\n").Append(suggestion.Detail);
        }
        if (lastMaterial.Length > 0)
            text.Append("\n\n").Append(lastMaterial);
        return text.ToString();
    }

    // ---------- Bosses ----------

    private static BossGoal NextBoss(Player player, Dictionary<string, int> stock)
    {
        // Returns the goal for the first boss from AllBosses that resolves to a prefab and is not
        // defeated, or null once every boss is down. The goal records the offering shortfalls
        // against stock, the boss's weaknesses, the strongest resistance the player has, current
        // body armor and whether a boss pin exists. Its need flags start true for Candidates to
        // clear.
        foreach (Boss boss in AllBosses())
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(boss.Prefab);
            if (prefab == null)
            {
                WarnMissingBoss(boss.Prefab);
                continue;
            }
            Character character = prefab.GetComponent<Character>();
            if (Defeated(boss.Prefab)) continue;
            return new BossGoal
            {
                Name = Localized(character.m_name),
                Journey = Journeys.FirstOrDefault(journey => journey.Boss == boss.Prefab),
                Hint = boss.Hint,
                Missing = boss.Bring
                    .Select(need => new { need, item = Shared(need.Prefab) })
                    .Where(pair => pair.item != null)
                    .Select(pair =>
                    {
                        // An offering not in stock counts as zero carried. Needing 10 withered
                        // bones with 4 in stock leaves 6, and shortfalls of zero or less are
                        // dropped.
                        stock.TryGetValue(pair.item.m_name, out int carried);
                        return new Shortfall { Item = pair.item.m_name, Short = pair.need.Count - carried, Where = pair.need.Where };
                    })
                    .Where(missing => missing.Short > 0)
                    .ToList(),
                Resist = boss.Resist,
                ResistAgainst = boss.ResistAgainst,
                Shield = boss.Shield,
                Arrows = boss.Arrows,
                Ranged = boss.Ranged,
                Weak = DamageKinds.Where(type => IsWeakness(character.m_damageModifiers.GetModifier(type))).ToList(),
                Have = boss.Resist == NoResistance ? 0 : Strongest(player, stock, boss.Resist),
                Armor = player.GetBodyArmor(),
                TargetArmor = boss.TargetArmor,
                Located = Located(character.m_name),
                Find = boss.Find
            };
        }
        return null;
    }

    // The listed bosses, then any other creature flagged as a boss that sets a key when defeated.
    private static IEnumerable<Boss> AllBosses()
    {
        // Listed bosses keep their table settings. Any other prefab is added only if it is flagged
        // as a boss and sets a global key on defeat, which Defeated reads. It gets the later-boss
        // armor target, no resistance, no shield use and no offerings.
        HashSet<string> listed = new HashSet<string>(Bosses.Select(boss => boss.Prefab));
        IEnumerable<Boss> others = ZNetScene.instance.m_prefabs
            .Where(prefab => prefab != null && !listed.Contains(prefab.name))
            .Where(prefab =>
            {
                Character character = prefab.GetComponent<Character>();
                return character != null && character.m_boss && !string.IsNullOrEmpty(character.m_defeatSetGlobalKey);
            })
            .Select(prefab =>
            {
                // Each extra boss is logged once under a "boss:" key. The query is lazy, so this
                // runs only as NextBoss iterates, and that loop stops at the first undefeated
                // boss.
                if (MissingItems.Add("boss:" + prefab.name))
                    log.LogInfo("Found another boss: " + prefab.name + " (" + Localized(prefab.GetComponent<Character>().m_name) + ")");
                return new Boss(prefab.name, LaterBossArmor, LaterBossHint, NoResistance, ShieldUse.None);
            });
        return Bosses.Concat(others);
    }

    // The best resistance the player wears or carries a drink for.
    private static int Strongest(Player player, Dictionary<string, int> stock, HitData.DamageType type)
    {
        // Takes the higher of the best worn resistance and the best drink in stock, each on
        // Strength's 0 to 4 scale. Worn gear that is resistant (2) and a very resistant drink (3)
        // give 3. Drinks in nearby containers count too, since stock includes them.
        int worn = player.GetInventory().GetEquippedItems()
            .Select(item => Strength(item.m_shared.m_damageModifiers, type)).DefaultIfEmpty(0).Max();
        Dictionary<string, ItemDrop.ItemData.SharedData> items = ItemsByName();
        int drunk = stock.Where(pair => pair.Value > 0 && items.ContainsKey(pair.Key))
            .Select(pair => DrinkStrength(items[pair.Key], type)).DefaultIfEmpty(0).Max();
        return Mathf.Max(worn, drunk);
    }

    /// <summary>
    /// A consumable's resistance level for the type, read from the stat effect it applies when
    /// used. Any other kind of effect counts as 0.
    /// </summary>
    private static int DrinkStrength(ItemDrop.ItemData.SharedData shared, HitData.DamageType type)
    {
        SE_Stats stats = shared.m_consumeStatusEffect as SE_Stats;
        if (stats == null) return 0;
        return Strength(stats.m_mods, type);
    }

    /// <summary>
    /// Maps the strongest modifier for the type to 1 for slightly resistant, 2 for resistant, 3 for
    /// very resistant and 4 for immune. Every other modifier, an empty list and a null list all
    /// give 0.
    /// </summary>
    private static int Strength(List<HitData.DamageModPair> mods, HitData.DamageType type)
    {
        if (mods == null) return 0;
        return mods.Where(mod => mod.m_type == type)
            .Select(mod =>
            {
                switch (mod.m_modifier)
                {
                    case HitData.DamageModifier.SlightlyResistant:
                        return 1;
                    case HitData.DamageModifier.Resistant:
                        return 2;
                    case HitData.DamageModifier.VeryResistant:
                        return 3;
                    case HitData.DamageModifier.Immune:
                        return 4;
                    default:
                        return 0;
                }
            })
            .DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// Indexes the item database by the item's name field, the same key used by stock and the
    /// planner. The first prefab with a given name wins, and null entries or prefabs without an
    /// ItemDrop are skipped.
    /// </summary>
    private static Dictionary<string, ItemDrop.ItemData.SharedData> ItemsByName()
    {
        Dictionary<string, ItemDrop.ItemData.SharedData> items = new Dictionary<string, ItemDrop.ItemData.SharedData>();
        foreach (GameObject prefab in ObjectDB.instance.m_items)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null && !items.ContainsKey(drop.m_itemData.m_shared.m_name))
                items[drop.m_itemData.m_shared.m_name] = drop.m_itemData.m_shared;
        }
        return items;
    }

    private static void WarnMissingBoss(string prefab)
    {
        if (MissingItems.Add(prefab)) log.LogWarning("No boss named " + prefab);
    }

    // Whether a boss pin for it is on the map.
    private static bool Located(string name)
    {
        // With no minimap, the boss counts as located, so no Find entry is added. Otherwise a boss
        // pin counts if its name equals the raw name or, ignoring case, localizes to the same
        // text. Each new pin name is logged once.
        if (Minimap.instance == null) return true;
        List<Minimap.PinData> pins = Pins.Invoke(Minimap.instance).Where(pin => pin.m_type == Minimap.PinType.Boss).ToList();
        foreach (Minimap.PinData pin in pins.Where(pin => MissingItems.Add("pin:" + pin.m_name)))
            log.LogInfo("Boss pin on the map: " + pin.m_name);
        string localized = Localized(name);
        return pins.Any(pin => pin.m_name == name || string.Equals(Localized(pin.m_name), localized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads the global key the boss sets on defeat. A prefab that can't be found counts as not
    /// defeated. Plan also uses this to open boss-gated gates.
    /// </summary>
    private static bool Defeated(string prefab)
    {
        GameObject boss = ZNetScene.instance.GetPrefab(prefab);
        if (boss == null)
        {
            WarnMissingBoss(prefab);
            return false;
        }
        return ZoneSystem.instance.GetGlobalKey(boss.GetComponent<Character>().m_defeatSetGlobalKey);
    }

    private static List<Suggestion> Candidates(Player player, Dictionary<string, int> stock, BossGoal goal, List<Piece> nearby)
    {
        // Gathers every kind of suggestion for this refresh against one Plan. The resistance,
        // weapon, shield and ranged helpers run first, because a non-null result clears the
        // matching goal flag, which decides Ready. Only when the goal is not ready are armor,
        // offering and those four suggestions added.
        List<KeyValuePair<string, string>> unlocks = Unlocks(player);
        HashSet<string> latest = PathRules.LatestBatch(unlocks);
        HashSet<string> built = Built(player);
        Plan plan = new Plan(player, built);
        Suggestion resist = goal != null && goal.Resist != NoResistance ? ResistGoal(plan, stock, goal) : null;
        // Resistance counts as missing when a better provider can be made, or when the player has
        // none at all, even if nothing can be made.
        if (resist != null || (goal != null && goal.Resist != NoResistance && goal.Have == 0)) goal.Resisted = false;
        Suggestion weapon = goal != null && goal.Weak.Count > 0 ? WeaponGoal(plan, stock, goal) : null;
        if (weapon != null) goal.Armed = false;
        Suggestion shield = goal != null && goal.Shield != ShieldUse.None ? ShieldGoal(plan, stock, goal) : null;
        if (shield != null) goal.Shielded = false;
        Suggestion ranged = goal != null && goal.Ranged ? RangedGoal(plan, stock, goal) : null;
        if (ranged != null) goal.Shooting = false;

        Journey journey = goal != null ? goal.Journey : null;
        List<Suggestion> candidates = new List<Suggestion>();
        candidates.AddRange(GatherGoals(player, plan));
        if (journey != null) candidates.AddRange(JourneyGoals(player, plan, stock, built, journey));
        candidates.AddRange(FoodGoals(player, plan, stock, journey));
        candidates.AddRange(MeadGoals(plan, stock));
        if (goal != null && !goal.Ready)
        {
            candidates.AddRange(ArmorGoals(player, plan, goal.TargetArmor - goal.Armor));
            candidates.AddRange(BringGoals(plan, stock, goal));
            if (resist != null) candidates.Add(resist);
            if (weapon != null) candidates.Add(weapon);
            if (shield != null) candidates.Add(shield);
            if (ranged != null) candidates.Add(ranged);
        }
        candidates.AddRange(Comfort(plan.Pieces.Values.Where(piece => player.IsRecipeKnown(piece.m_name)).ToList(), built));
        candidates.AddRange(StationUpgrades(player, plan, nearby, stock, built));

        foreach (Suggestion suggestion in candidates)
        {
            // A food suggestion for the food itself counts as latest only when its ingredients are
            // ready. A step toward the food is not held back this way.
            bool food = suggestion.Tier == Tier.Food && suggestion.Id == suggestion.For;
            suggestion.Latest = (latest.Contains(suggestion.Id) || latest.Contains(suggestion.For)) && (!food || suggestion.Ready);
            // Sequence is one past the index of the last matching unlock, so the first recorded
            // unlock gives 1. A candidate with no matching unlock keeps its default.
            int index = unlocks.FindLastIndex(pair => pair.Key == suggestion.Id || pair.Key == suggestion.For);
            if (index < 0) continue;
            suggestion.Sequence = index + 1;
            // The stored cause is text whose part before any "@" is localized. Only the unlocked
            // item itself, not a step toward it, gets the note.
            if (unlocks[index].Value.Length > 0 && unlocks[index].Key == suggestion.Id)
                suggestion.Reason += " Unlocked by " + Localized(unlocks[index].Value.Split('@')[0]) + ".";
        }
        // With the boss ready, the candidates go through PathRules.WhenReady before being
        // returned.
        return goal == null || !goal.Ready ? candidates : PathRules.WhenReady(candidates);
    }

    // Materials that an open gate lets the player gather, other than boss offerings.
    private static IEnumerable<Suggestion> GatherGoals(Player player, Plan plan)
    {
        // Gives one suggestion per open gate whose material the player has not discovered yet.
        // Boss offerings are skipped because the bring goals handle them. The step comes from
        // Planner.Get for the material.
        HashSet<string> offerings = new HashSet<string>(Bosses.SelectMany(boss => boss.Bring).Select(need => need.Prefab));
        foreach (Gate gate in plan.OpenGates)
        {
            string item = Shared(gate.Target).m_name;
            if (player.IsMaterialKnown(item) || offerings.Contains(gate.Target)) continue;
            Suggestion suggestion = plan.ForGoal(item, Planner.GatherPrefix + item, plan.Planner.Get(item), Tier.Harvest, Localized(item), "");
            if (suggestion != null) yield return suggestion;
        }
    }

    private static IEnumerable<Suggestion> JourneyGoals(Player player, Plan plan, Dictionary<string, int> stock,
        HashSet<string> built, Journey journey)
    {
        // Suggests each journey step that is not done yet. A step the planner can't route falls
        // back to finding the material that blocks it. Value is the negated step index, so the
        // first step gets 0 and later ones -1, -2 and so on.
        for (int index = 0; index < journey.Steps.Length; index++)
        {
            Step step = journey.Steps[index];
            // Steps are listed by prefab but compared by item or piece name. An unknown prefab is
            // warned about once and skipped.
            string id = StepId(step.Prefab);
            if (id == null || Done(player, id, stock, built)) continue;
            string reason = step.Reason + " A key step in the " + journey.Biome + ".";
            Suggestion suggestion = plan.ForGoal(id, id, plan.Planner.Make(id), Tier.Journey, Localized(id), reason)
                ?? FindFor(plan, journey, id, Localized(id), Tier.Journey);
            if (suggestion == null) continue;
            suggestion.Value = -index;
            yield return suggestion;
        }
    }

    /// <summary>
    /// Item prefabs are tried before scene prefabs with a Piece. Both give the name field that
    /// stock, the built set and the planner use.
    /// </summary>
    private static string StepId(string prefab)
    {
        GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
        if (item != null) return item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        GameObject piece = ZNetScene.instance.GetPrefab(prefab);
        if (piece != null && piece.GetComponent<Piece>() != null) return piece.GetComponent<Piece>().m_name;
        if (MissingItems.Add(prefab)) log.LogWarning("No item or piece named " + prefab);
        return null;
    }

    /// <summary>
    /// A step is done if it is recorded as built, discovered as a material or in stock. A hammer
    /// piece carrying a crafting station is also done once its station is in the player's
    /// known-station table.
    /// </summary>
    private static bool Done(Player player, string id, Dictionary<string, int> stock, HashSet<string> built)
    {
        if (built.Contains(id) || player.IsMaterialKnown(id) || (stock.TryGetValue(id, out int count) && count > 0)) return true;
        CraftingStation station = HammerPieces().Where(piece => piece.m_name == id)
            .Select(piece => piece.GetComponent<CraftingStation>())
            .FirstOrDefault(found => found != null);
        return station != null && KnownStations.Invoke(player).ContainsKey(station.m_name);
    }

    // When a goal waits on a material nobody knows how to make, where that material is found.
    private static Suggestion FindFor(Plan plan, Journey journey, string goal, string goalName, Tier tier)
    {
        // Asks the planner which material blocks the goal and where that material comes from. With
        // no blocker or no location, it logs the block once (when there is a blocker) and returns
        // null, so the caller drops the goal. The result's id is "find:" plus the blocker, and its
        // For is the goal.
        string blocker = plan.Planner.Blocker(goal);
        string where = blocker != null ? WhereToFind(journey, blocker) : null;
        if (where == null)
        {
            if (blocker != null && MissingItems.Add("blocked:" + goal))
                log.LogInfo(Localized(goalName) + " waits on " + Localized(blocker));
            return null;
        }
        return new Suggestion
        {
            Id = "find:" + blocker, For = goal, Name = "Find " + Localized(blocker), Tier = tier,
            Reason = where + ". Needed for " + goalName + ".", Detail = ""
        };
    }

    // Where an item comes from: this journey's finds or an earlier one's, else a merchant who sells it.
    private static string WhereToFind(Journey journey, string item)
    {
        // Searches from the given journey back to the first, so a Mountains item can point to a
        // Meadows find but never the reverse. With no journey, only traders are checked.
        for (int index = journey != null ? Array.IndexOf(Journeys, journey) : -1; index >= 0; index--)
        {
            string where = Journeys[index].Where(item);
            if (where != null) return where;
        }
        // Trader listings are read once. The first trader listing an item is the one named.
        if (traderItems == null)
        {
            traderItems = new Dictionary<string, string>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                Trader trader = prefab != null ? prefab.GetComponent<Trader>() : null;
                foreach (Trader.TradeItem offer in trader != null ? trader.m_items : new List<Trader.TradeItem>())
                    if (offer.m_prefab != null && !traderItems.ContainsKey(offer.m_prefab.m_itemData.m_shared.m_name))
                        traderItems[offer.m_prefab.m_itemData.m_shared.m_name] = Localized(trader.m_name);
            }
        }
        return traderItems.TryGetValue(item, out string merchant) ? "Buy it from " + merchant : null;
    }

    private static IEnumerable<Suggestion> FoodGoals(Player player, Plan plan, Dictionary<string, int> stock,
        Journey journey)
    {
        // Suggests at most one new food. Among recipes for undiscovered foods that score above the
        // third-best known food, the highest FoodValue wins, and a tie goes to one that can be
        // made from stock. Eitr counts only if a weapon in stock spends eitr.
        Dictionary<string, ItemDrop.ItemData.SharedData> items = ItemsByName();
        bool magic = stock.Any(pair => pair.Value > 0 && items.ContainsKey(pair.Key) && UsesEitr(items[pair.Key]));
        // Skip(2) picks the third-best known food. With known scores 60, 45, 30 and 20, a new food
        // must beat 30. With fewer than three foods known, any new food qualifies.
        ItemDrop.ItemData.SharedData willEat = items.Values
            .Where(shared => shared.m_food > 0 && player.IsMaterialKnown(shared.m_name))
            .OrderByDescending(shared => FoodValue(shared, magic))
            .Skip(2)
            .FirstOrDefault();
        float worseThan = willEat != null ? FoodValue(willEat, magic) : 0f;
        Suggestion best = null;
        foreach (Recipe recipe in plan.Recipes.Values)
        {
            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            if (shared.m_food <= 0 || player.IsMaterialKnown(shared.m_name)) continue;
            if (FoodValue(shared, magic) <= worseThan) continue;
            string step = plan.Planner.Make(shared.m_name);
            // Ready means the planner needs no extra step and every counted material is in stock
            // at the base amount.
            bool ready = step == "" && CanMake(recipe, stock);
            // The gain text compares the new food with the third-best known one, or with nothing
            // when fewer than three are known.
            string gain = willEat != null
                ? PathRules.FoodGain(shared.m_food, shared.m_foodStamina, shared.m_foodEitr,
                    willEat.m_food, willEat.m_foodStamina, willEat.m_foodEitr, magic)
                : PathRules.FoodGain(shared.m_food, shared.m_foodStamina, shared.m_foodEitr, 0f, 0f, 0f, magic);
            // If the planner can't route the food, FindFor may still point at the material that
            // blocks it.
            Suggestion suggestion = plan.ForGoal(shared.m_name, shared.m_name, step, Tier.Food,
                Localized(shared.m_name) + " (" + gain + ")", "New food (" + gain + ")." + (ready ? " You have the ingredients." : "")) ??
                FindFor(plan, journey, shared.m_name, Localized(shared.m_name) + " (" + gain + ")", Tier.Food);
            if (suggestion == null) continue;
            suggestion.Ready = ready;
            suggestion.Value = FoodValue(shared, magic);
            if (best == null || suggestion.Value > best.Value || (suggestion.Value == best.Value && ready && !best.Ready)) best = suggestion;
        }
        if (best != null) yield return best;
    }

    // The best health mead and the best stamina mead that can be made, unless one as good is in stock.
    private static IEnumerable<Suggestion> MeadGoals(Plan plan, Dictionary<string, int> stock)
    {
        Dictionary<string, ItemDrop.ItemData.SharedData> items = ItemsByName();
        foreach (bool health in new[] { true, false })
        {
            // A mead must not be a food, must restore some of the stat, and must be in the
            // planner's makings with a route. The highest restore is taken separately for health
            // and for stamina.
            ItemDrop.ItemData.SharedData best = items.Values
                .Where(shared => shared.m_food <= 0 && MeadValue(shared, health) > 0
                    && plan.Planner.Makings.ContainsKey(shared.m_name) && plan.Planner.Make(shared.m_name) != null)
                .OrderByDescending(shared => MeadValue(shared, health))
                .FirstOrDefault();
            if (best == null) continue;
            // Skipped when stock already holds a non-food that restores at least as much of the
            // same stat.
            if (stock.Any(pair => pair.Value > 0 && items.ContainsKey(pair.Key) && items[pair.Key].m_food <= 0 && MeadValue(items[pair.Key], health) >= MeadValue(best, health))) continue;
            string reason = (health
                    ? "Restores " + Mathf.RoundToInt(MeadValue(best, true)) + " health"
                    : "Restores " + Mathf.RoundToInt(MeadValue(best, false)) + " stamina") +
                ". Keep some for hard fights.";
            Suggestion suggestion = plan.ForGoal(best.m_name, best.m_name, plan.Planner.Make(best.m_name), Tier.Food, Localized(best.m_name), reason);
            if (suggestion != null) yield return suggestion;
        }
    }

    private static float MeadValue(ItemDrop.ItemData.SharedData shared, bool health)
    {
        // Up-front plus over-time restore from the drink's stat effect, so 25 up front and 75 over
        // time count as 100. Any other effect counts 0.
        if (!(shared.m_consumeStatusEffect is SE_Stats stats)) return 0;
        return health ? stats.m_healthUpFront + stats.m_healthOverTime : stats.m_staminaUpFront + stats.m_staminaOverTime;
    }

    // Health counted in full, stamina at half, eitr at half and only for a player who uses it.
    private static float FoodValue(ItemDrop.ItemData.SharedData shared, bool magic)
    {
        return shared.m_food + shared.m_foodStamina * StaminaWorth +
               (magic ? shared.m_foodEitr * EitrWorth : 0f);
    }

    private static bool UsesEitr(ItemDrop.ItemData.SharedData shared)
    {
        // An item counts as a magic weapon when its primary or secondary attack spends eitr.
        return (shared.m_attack != null && shared.m_attack.m_attackEitr > 0) ||
               (shared.m_secondaryAttack != null && shared.m_secondaryAttack.m_attackEitr > 0);
    }

    private static IEnumerable<Suggestion> BringGoals(Plan plan, Dictionary<string, int> stock, BossGoal goal)
    {
        // Offerings the planner can make are always suggested. Until the armor target is reached,
        // offerings that can only be collected are held back, both raw ones and crafted ones whose
        // found parts are still short.
        bool armored = goal.Armor >= goal.TargetArmor;
        foreach (Shortfall missing in goal.Missing)
        {
            if (!armored && !plan.Planner.Makings.ContainsKey(missing.Item)) continue;
            Suggestion bring = BringSuggestion(plan, stock, goal, missing, "Bring it to fight " + goal.Name + ".");
            if (bring != null && !armored && bring.Id.StartsWith("collect:")) continue;
            if (bring != null) yield return bring;
        }
    }

    // The strongest makeable drink or gear that resists the boss's damage better than what the player has.
    private static Suggestion ResistGoal(Plan plan, Dictionary<string, int> stock, BossGoal goal)
    {
        // Among items the planner can make, keeps those whose drink or worn resistance beats what
        // the player has and that have a route. It ranks them by strength, then suggestions for
        // the item itself over steps toward it, then drinks over gear.
        string resist = goal.Resist.ToString().ToLowerInvariant() + " resist";
        string reason = goal.ResistAgainst.Length > 0
            ? "Gives " + resist + " against " + goal.ResistAgainst + "."
            : "Gives " + resist + " for " + goal.Name + ".";
        return ItemsByName()
            .Where(pair => plan.Planner.Makings.ContainsKey(pair.Key))
            .Select(pair => new { drink = DrinkStrength(pair.Value, goal.Resist), wear = Strength(pair.Value.m_damageModifiers, goal.Resist), item = pair.Key })
            .Where(provider => Mathf.Max(provider.drink, provider.wear) > goal.Have)
            .Where(provider =>
            {
                if (plan.Planner.Make(provider.item) != null) return true;
                // Providers without a route are logged once each and dropped.
                if (MissingItems.Add("resist:" + provider.item))
                    log.LogInfo(Localized(provider.item) + " gives " + resist + " but can't be made yet: a material isn't known");
                return false;
            })
            .Select(provider => new
            {
                strength = Mathf.Max(provider.drink, provider.wear),
                mead = provider.drink > 0,
                suggestion = BringSuggestion(plan, stock, goal, new Shortfall { Item = provider.item, Short = 1, Where = "" }, reason, " (" + resist + ")")
            })
            .Where(provider => provider.suggestion != null)
            .OrderByDescending(provider => provider.strength)
            .ThenByDescending(provider => provider.suggestion.Id == provider.suggestion.For)
            .ThenByDescending(provider => provider.mead)
            .Select(provider => provider.suggestion)
            .FirstOrDefault();
    }

    /// <summary>
    /// Any of the three weak modifiers counts, with no ranking between them.
    /// </summary>
    private static bool IsWeakness(HitData.DamageModifier modifier) =>
        modifier == HitData.DamageModifier.Weak || modifier == HitData.DamageModifier.VeryWeak
        || modifier == HitData.DamageModifier.SlightlyWeak;

    /// <summary>
    /// Joins the weaknesses with "or", so blunt and fire read "blunt or fire".
    /// </summary>
    private static string WeakText(BossGoal goal) =>
        string.Join(" or ", goal.Weak.Select(type => type.ToString().ToLowerInvariant()).ToArray());

    /// <summary>
    /// Reads one damage type's value from a damage set. A type not listed here gives 0.
    /// </summary>
    private static float Damage(HitData.DamageTypes damages, HitData.DamageType type)
    {
        switch (type)
        {
            case HitData.DamageType.Blunt:
                return damages.m_blunt;
            case HitData.DamageType.Slash:
                return damages.m_slash;
            case HitData.DamageType.Pierce:
                return damages.m_pierce;
            case HitData.DamageType.Chop:
                return damages.m_chop;
            case HitData.DamageType.Pickaxe:
                return damages.m_pickaxe;
            case HitData.DamageType.Fire:
                return damages.m_fire;
            case HitData.DamageType.Frost:
                return damages.m_frost;
            case HitData.DamageType.Lightning:
                return damages.m_lightning;
            case HitData.DamageType.Poison:
                return damages.m_poison;
            case HitData.DamageType.Spirit:
                return damages.m_spirit;
            default:
                return 0f;
        }
    }

    /// <summary>
    /// Sums every weakness the item hits, so 20 blunt and 10 fire score 30 against a boss weak to
    /// both.
    /// </summary>
    private static float WeakDamage(ItemDrop.ItemData.SharedData shared, BossGoal goal)
    {
        return goal.Weak.Sum(type => Damage(shared.m_damages, type));
    }

    /// <summary>
    /// A weapon type with no ammo type. Weapon types that name an ammo type count as launchers
    /// instead.
    /// </summary>
    private static bool Melee(ItemDrop.ItemData.SharedData shared)
    {
        return WeaponTypes.Contains(shared.m_itemType) && string.IsNullOrEmpty(shared.m_ammoType);
    }

    /// <summary>
    /// Ammo of either ammo item type that names an ammo type, the key a launcher's ammo type must
    /// match.
    /// </summary>
    private static bool IsAmmo(ItemDrop.ItemData.SharedData shared)
    {
        return (shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
            && !string.IsNullOrEmpty(shared.m_ammoType);
    }

    private static bool Ammo(ItemDrop.ItemData.SharedData shared, HashSet<string> launchers)
    {
        return IsAmmo(shared) && launchers.Contains(shared.m_ammoType);
    }

    private static Suggestion WeaponGoal(Plan plan, Dictionary<string, int> stock, BossGoal goal)
    {
        // Returns null when stock already has a melee weapon that hits a weakness, or enough such
        // ammo for a launcher in stock. Otherwise it ranks makeable melee weapons and ammo that
        // hit a weakness, with suggestions for the item itself first and then by weakness damage.
        Dictionary<string, ItemDrop.ItemData.SharedData> items = ItemsByName();
        List<ItemDrop.ItemData.SharedData> owned = stock.Where(pair => pair.Value > 0 && items.ContainsKey(pair.Key))
            .Select(pair => items[pair.Key]).ToList();
        HashSet<string> launchers = new HashSet<string>(owned.Where(shared => WeaponTypes.Contains(shared.m_itemType) && !string.IsNullOrEmpty(shared.m_ammoType))
            .Select(shared => shared.m_ammoType));
        // !(count < Arrows) means at least Arrows pieces, so with the default of 20, 20 arrows
        // count and 19 do not.
        if (owned.Any(shared => WeakDamage(shared, goal) > 0 && (Melee(shared) || (Ammo(shared, launchers) && !(stock[shared.m_name] < goal.Arrows))))) return null;
        string reason = "Hits " + goal.Name + "'s weakness to " + WeakText(goal) + ".";
        // Ammo asks for the needed count minus what is carried, so 20 needed with 12 in stock asks
        // for 8 more. A melee weapon asks for one.
        return items
            .Where(pair => plan.Planner.Makings.ContainsKey(pair.Key) && WeakDamage(pair.Value, goal) > 0 && (Melee(pair.Value) || IsAmmo(pair.Value)))
            .Select(pair =>
            {
                // Ammo without a launcher in stock suggests the launcher instead.
                Suggestion option = IsAmmo(pair.Value) && !launchers.Contains(pair.Value.m_ammoType)
                    ? Launcher(plan, stock, goal, items, pair.Value, "Fires " + Localized(pair.Key) + ", which " + reason.Substring(0, 1).ToLowerInvariant() + reason.Substring(1))
                    : BringSuggestion(plan, stock, goal, new Shortfall { Item = pair.Key, Short = Melee(pair.Value) ? 1 : goal.Arrows - (stock.TryGetValue(pair.Key, out int carried) ? carried : 0), Where = "" }, reason);
                return new { damage = WeakDamage(pair.Value, goal), suggestion = option };
            })
            .Where(option => option.suggestion != null)
            .OrderByDescending(option => option.suggestion.Id == option.suggestion.For)
            .ThenByDescending(option => option.damage)
            .Select(option => option.suggestion)
            .FirstOrDefault();
    }

    private static Suggestion RangedGoal(Plan plan, Dictionary<string, int> stock, BossGoal goal)
    {
        // Returns null when stock holds at least Arrows of ammo for a launcher in stock. Otherwise
        // each makeable ammo becomes a bring suggestion if a launcher for it is in stock, or a
        // launcher suggestion if not. These are ranked by direct suggestions first, then weakness
        // damage, then total damage.
        Dictionary<string, ItemDrop.ItemData.SharedData> items = ItemsByName();
        List<ItemDrop.ItemData.SharedData> owned = stock.Where(pair => pair.Value > 0 && items.ContainsKey(pair.Key))
            .Select(pair => items[pair.Key]).ToList();
        HashSet<string> launchers = new HashSet<string>(owned.Where(shared => WeaponTypes.Contains(shared.m_itemType) && !string.IsNullOrEmpty(shared.m_ammoType))
            .Select(shared => shared.m_ammoType));
        if (owned.Any(shared => Ammo(shared, launchers) && !(stock[shared.m_name] < goal.Arrows))) return null;
        string reason = goal.Name + " is fought at range. Bring " + goal.Arrows + " arrows.";
        return items
            .Where(pair => IsAmmo(pair.Value) && plan.Planner.Makings.ContainsKey(pair.Key))
            .Select(pair =>
            {
                Suggestion option;
                if (launchers.Contains(pair.Value.m_ammoType))
                    option = BringSuggestion(plan, stock, goal, new Shortfall { Item = pair.Key, Short = goal.Arrows - (stock.TryGetValue(pair.Key, out int carried) ? carried : 0), Where = "" }, reason);
                else
                    option = Launcher(plan, stock, goal, items, pair.Value, "Fires " + Localized(pair.Key) + ". " + reason);
                return new
                {
                    weak = WeakDamage(pair.Value, goal),
                    total = DamageKinds.Sum(type => Damage(pair.Value.m_damages, type)),
                    suggestion = option
                };
            })
            .Where(option => option.suggestion != null)
            .OrderByDescending(option => option.suggestion.Id == option.suggestion.For)
            .ThenByDescending(option => option.weak)
            .ThenByDescending(option => option.total)
            .Select(option => option.suggestion)
            .FirstOrDefault();
    }

    private static Suggestion ShieldGoal(Plan plan, Dictionary<string, int> stock, BossGoal goal)
    {
        // owned is the best block power among shields in stock, or -1 with none, so any shield
        // beats having none.
        Dictionary<string, ItemDrop.ItemData.SharedData> items = ItemsByName();
        float owned = stock.Where(pair => pair.Value > 0 && items.ContainsKey(pair.Key) && items[pair.Key].m_itemType == ItemDrop.ItemData.ItemType.Shield)
            .Select(pair => items[pair.Key].m_blockPower).DefaultIfEmpty(-1f).Max();
        if (goal.Shield == ShieldUse.Parry && owned >= 0) return null; // any shield parries
        string reason = goal.Shield == ShieldUse.Parry
            ? "Parry " + goal.Name + "'s attacks to stagger it for double damage."
            : "A safety net against " + goal.Name + "'s heavy hits.";
        // Only makeable shields that block better than the owned one are considered.
        var options = items
            .Where(pair => pair.Value.m_itemType == ItemDrop.ItemData.ItemType.Shield && plan.Planner.Makings.ContainsKey(pair.Key) && pair.Value.m_blockPower > owned)
            .Select(pair => new
            {
                block = pair.Value.m_blockPower,
                suggestion = BringSuggestion(plan, stock, goal, new Shortfall { Item = pair.Key, Short = 1, Where = "" }, reason)
            })
            .Where(option => option.suggestion != null);
        // For parrying, the weakest qualifying shield is chosen after direct suggestions are
        // preferred. Against heavy hits, the strongest block wins first.
        return (goal.Shield == ShieldUse.Parry
                ? options.OrderByDescending(option => option.suggestion.Id == option.suggestion.For).ThenBy(option => option.block)
                : options.OrderByDescending(option => option.block).ThenByDescending(option => option.suggestion.Id == option.suggestion.For))
            .Select(option => option.suggestion)
            .FirstOrDefault();
    }

    private static Suggestion Launcher(Plan plan, Dictionary<string, int> stock, BossGoal goal,
        Dictionary<string, ItemDrop.ItemData.SharedData> items, ItemDrop.ItemData.SharedData ammo, string reason)
    {
        // Picks a makeable weapon whose ammo type matches the ammo, preferring a suggestion for
        // the launcher itself. It returns null if none is found.
        return items
            .Where(pair => plan.Planner.Makings.ContainsKey(pair.Key) && WeaponTypes.Contains(pair.Value.m_itemType) && pair.Value.m_ammoType == ammo.m_ammoType)
            .Select(pair => BringSuggestion(plan, stock, goal, new Shortfall { Item = pair.Key, Short = 1, Where = "" }, reason))
            .Where(suggestion => suggestion != null)
            .OrderByDescending(suggestion => suggestion.Id == suggestion.For)
            .FirstOrDefault();
    }

    /// <summary>
    /// Turns one shortfall into a suggestion. Found parts still short come first. A makeable item
    /// becomes the planner's next step, or a find suggestion if blocked. A gated material becomes
    /// its gather step, and anything else becomes "Collect N more" with the shortfall's location
    /// text.
    /// </summary>
    private static Suggestion BringSuggestion(Plan plan, Dictionary<string, int> stock, BossGoal goal, Shortfall missing, string reason, string label = "")
    {
        string item = missing.Item;
        Suggestion parts = PartsToCollect(plan, stock, goal, missing);
        if (parts != null) return parts;
        string step;
        if (plan.Planner.Makings.TryGetValue(item, out Making making))
        {
            step = plan.Planner.Make(item);
            if (step == null) return FindFor(plan, goal.Journey, item, Localized(item) + label, Tier.Boss);
            // When nothing blocks the goal, the first material missing from stock is pointed at
            // instead. It is suggested itself if it needs no step, as a raw material never does,
            // and its own step otherwise. A missing material whose recipe can't be followed gives
            // a null step, and ForGoal then drops the suggestion.
            string shortMaterial = step == "" ? making.Materials.FirstOrDefault(material => !stock.TryGetValue(material, out int carried) || carried <= 0) : null;
            if (shortMaterial != null)
            {
                string materialStep = plan.Planner.Makings.ContainsKey(shortMaterial) ? plan.Planner.Make(shortMaterial) : "";
                step = materialStep == "" ? shortMaterial : materialStep;
            }
        }
        else if (plan.Planner.Gathers.ContainsKey(item) && plan.Planner.Get(item) != "") step = plan.Planner.Get(item);
        else return new Suggestion
        {
            Id = "collect:" + item, For = item, Name = "Collect " + missing.Short + " more " + Localized(item),
            Tier = Tier.Boss, Reason = missing.Where + ", to summon " + goal.Name + ".", Detail = ""
        };
        // A gather step is passed as its own id with an empty reason, so Describe writes the
        // gate's location text. Other steps use the item as their own id, so the given reason
        // shows only when the item itself is next.
        bool gathering = step != null && step.StartsWith(Planner.GatherPrefix);
        return plan.ForGoal(item, gathering ? step : item, step, Tier.Boss, Localized(item) + label, gathering ? "" : reason);
    }

    private static Suggestion PartsToCollect(Plan plan, Dictionary<string, int> stock, BossGoal goal, Shortfall missing)
    {
        // Only items with a recipe in the plan can have found parts. The first counted part listed
        // in FoundParts that is still short is returned.
        if (!plan.Recipes.TryGetValue(missing.Item, out Recipe recipe)) return null;
        // Crafts needed are the shortfall divided by the recipe's yield, rounded up. A shortfall
        // of 3 at 2 per craft needs 2 crafts, and a part used 4 per craft then needs 8, less any
        // carried.
        int makings = Mathf.CeilToInt((float)missing.Short / Mathf.Max(recipe.m_amount, 1));
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (!Counts(requirement) || !FoundParts.TryGetValue(requirement.m_resItem.name, out string where)) continue;
            string part = requirement.m_resItem.m_itemData.m_shared.m_name;
            int carried = stock.TryGetValue(part, out int count) ? count : 0;
            int missingParts = requirement.m_amount * makings - carried;
            if (missingParts <= 0) continue;
            return new Suggestion
            {
                Id = "collect:" + part, For = missing.Item, Name = "Collect " + missingParts + " more " + Localized(part),
                Tier = Tier.Boss, Reason = where + ", to craft the " + Localized(missing.Item) + " for " + goal.Name + ".",
                Detail = CraftDetail(recipe)
            };
        }
        return null;
    }

    // ---------- Armour ----------

    private static IEnumerable<Suggestion> ArmorGoals(Player player, Plan plan, float needed)
    {
        // For each armor slot, offers every undiscovered armor recipe for that slot, plus an
        // upgrade of the worn piece when its recipe allows another quality. Each offer the planner
        // can route is kept with its slot, gain and material cost. PathRules.KeyArmor chooses ids
        // from them given the armor still needed, and each chosen suggestion's Value is its
        // option's gain per material.
        List<ItemDrop.ItemData> equipped = player.GetInventory().GetEquippedItems();
        List<ArmorOption> options = new List<ArmorOption>();
        Dictionary<string, Suggestion> offers = new Dictionary<string, Suggestion>();
        for (int slot = 0; slot < ArmorSlots.Length; slot++)
        {
            ItemDrop.ItemData.ItemType type = ArmorSlots[slot];
            ItemDrop.ItemData worn = equipped.FirstOrDefault(item => item.m_shared.m_itemType == type);
            float protection = worn != null ? worn.GetArmor() : 0f;
            // Gain is the recipe's base armor minus the worn piece's current armor, so 14 against
            // a worn 8 gives 6.
            foreach (Recipe recipe in plan.Recipes.Values.Where(r => r.m_item.m_itemData.m_shared.m_itemType == type && !player.IsMaterialKnown(ItemName(r))))
                Offer(ItemName(recipe), Localized(ItemName(recipe)), recipe.m_item.m_itemData.m_shared.m_armor - protection, Materials(recipe.m_resources, 1), "Adds " + Mathf.RoundToInt(recipe.m_item.m_itemData.m_shared.m_armor - protection) + " armor.");
            string upgrade = worn != null ? plan.AddUpgrade(worn) : null;
            // An upgrade's cost is counted at the next quality, and its gain is the item's armor
            // per level.
            if (upgrade != null) Offer(upgrade, "Upgrade " + Localized(worn.m_shared.m_name), worn.m_shared.m_armorPerLevel, Materials(ObjectDB.instance.GetRecipe(worn).m_resources, worn.m_quality + 1), "Adds " + Mathf.RoundToInt(worn.m_shared.m_armorPerLevel) + " armor.");

            // Captures slot from the loop, so each option records the slot it was offered for. A
            // later offer with the same id replaces the stored suggestion.
            void Offer(string id, string name, float gain, int cost, string reason)
            {
                Suggestion offer = plan.ForGoal(id, id, plan.Planner.Make(id), Tier.Armor, name, reason);
                if (offer == null) return;
                options.Add(new ArmorOption { Id = id, Slot = slot, Gain = gain, Cost = cost });
                offers[id] = offer;
            }
        }
        return PathRules.KeyArmor(options, needed).Select(id =>
        {
            offers[id].Value = options.First(option => option.Id == id).GainPerMaterial;
            return offers[id];
        });
    }

    /// <summary>
    /// A requirement counts when it names an item, isn't flagged as an upgrader resource, and needs
    /// more than zero at the given quality.
    /// </summary>
    private static bool Counts(Piece.Requirement requirement, int quality = 1) =>
        requirement.m_resItem != null && !requirement.m_upgraderResource && requirement.GetAmount(quality) > 0;

    private static List<string> Needs(Piece.Requirement[] requirements, int quality) =>
        requirements.Where(requirement => Counts(requirement, quality)).Select(requirement => requirement.m_resItem.m_itemData.m_shared.m_name).ToList();

    /// <summary>
    /// Recipes that are disabled or make no item are left out of the plan and out of material-use
    /// lists.
    /// </summary>
    private static bool IsUsable(Recipe recipe) => recipe != null && recipe.m_enabled && recipe.m_item != null;

    private static string ItemName(Recipe recipe) => recipe.m_item.m_itemData.m_shared.m_name;

    // The pieces the hammer can place.
    private static IEnumerable<Piece> HammerPieces()
    {
        // Reads the build-piece table of the build-tool item. Null entries, prefabs without a
        // Piece and disabled pieces are dropped.
        GameObject hammer = ObjectDB.instance.GetItemPrefab(BuildTool);
        if (hammer == null) return Enumerable.Empty<Piece>();
        return hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
            .Where(prefab => prefab != null).Select(prefab => prefab.GetComponent<Piece>())
            .Where(piece => piece != null && piece.m_enabled);
    }

    private static IEnumerable<Suggestion> Comfort(List<Piece> pieces, HashSet<string> built)
    {
        // Passes every known piece with comfort to PathRules.ComfortToBuild, along with its
        // comfort group and whether it is built. Each returned id becomes a suggestion with its
        // build cost.
        List<Piece> comfort = pieces.Where(piece => piece.m_comfort > 0).ToList();
        return PathRules.ComfortToBuild(comfort.Select(piece => new ComfortPiece
            {
                Id = piece.m_name, Group = (int)piece.m_comfortGroup, Comfort = piece.m_comfort,
                Built = built.Contains(piece.m_name)
            }).ToList())
            .Select(id =>
            {
                Piece piece = comfort.First(candidate => candidate.m_name == id);
                string costs = Costs(piece.m_resources);
                return new Suggestion
                {
                    Id = id, For = id, Name = Localized(id), Tier = Tier.Comfort,
                    Reason = "Adds " + piece.m_comfort + " comfort.",
                    Detail = costs.Length > 0 ? "Build: " + costs : ""
                };
            });
    }

    private static IEnumerable<Suggestion> StationUpgrades(Player player, Plan plan, List<Piece> nearby,
        Dictionary<string, int> stock, HashSet<string> built)
    {
        // Keeps the highest-level nearby station of each kind. Known station pieces that aren't
        // had are suggested first. Then come unbuilt extensions for known stations that are not
        // nearby, and finally every unattached known extension of each nearby station, cheapest
        // first.
        List<CraftingStation> stations = nearby.Select(piece => piece.GetComponent<CraftingStation>())
            .Where(station => station != null)
            .GroupBy(station => station.m_name)
            .Select(sameKind => sameKind.OrderByDescending(station => station.GetLevel()).First())
            .ToList();
        HashSet<string> near = new HashSet<string>(stations.Select(station => station.m_name));
        Dictionary<string, int> known = KnownStations.Invoke(player);
        foreach (Piece piece in plan.Pieces.Values.Where(piece => player.IsRecipeKnown(piece.m_name)))
        {
            CraftingStation made = piece.GetComponent<CraftingStation>();
            // All four checks must pass, so a station counts as had once it is nearby, recorded as
            // built, or in the known-station table.
            if (made != null && !near.Contains(made.m_name) && !built.Contains(piece.m_name) && !known.ContainsKey(made.m_name))
            {
                yield return StationSuggestion(piece, stock, "A crafting station you know how to build but haven't yet.");
                continue;
            }
            StationExtension extension = piece.GetComponent<StationExtension>();
            if (extension == null || extension.m_craftingStation == null || built.Contains(piece.m_name)) continue;
            string station = extension.m_craftingStation.m_name;
            // Extensions for a nearby station are left to the loop below, which knows which are
            // already attached.
            if (!near.Contains(station) && known.ContainsKey(station))
                yield return StationSuggestion(piece, stock, "Raises your " + Localized(station) + " a level. Build it next to the " + Localized(station) + ".");
        }
        foreach (CraftingStation station in stations)
        {
            int level = station.GetLevel();
            HashSet<string> attached = new HashSet<string>(StationExtensions(station).Where(extension => extension != null)
                .Select(extension => extension.GetComponent<Piece>()).Where(piece => piece != null).Select(piece => piece.m_name));
            // Extensions are matched to a nearby station by station name and sorted by total base
            // material count.
            List<Piece> options = plan.Pieces.Values
                .Where(piece =>
                {
                    StationExtension extension = piece.GetComponent<StationExtension>();
                    return extension != null && extension.m_craftingStation != null && extension.m_craftingStation.m_name == station.m_name
                        && !attached.Contains(piece.m_name) && player.IsRecipeKnown(piece.m_name);
                })
                .OrderBy(piece => Materials(piece.m_resources, 1))
                .ToList();
            string stationName = Localized(station.m_name);
            foreach (Piece extension in options)
                yield return StationSuggestion(extension, stock, "Raises your " + stationName + " from level " + level + " to " + (level + 1) + ". Build it next to the " + stationName + ".");
        }
    }

    private static string BuildDetail(Piece piece)
    {
        // Tells where to build a piece: the hammer tab for the categories named here (other
        // categories name no tab), the station it must be near unless that is the workbench, a
        // Yggdrasil root for a sap collector that needs one, then the costs. A piece with no
        // counted costs gets no detail.
        string costs = Costs(piece.m_resources);
        if (costs.Length == 0) return "";
        string category = "";
        switch (piece.m_category)
        {
            case Piece.PieceCategory.Misc:
                category = "Misc";
                break;
            case Piece.PieceCategory.Crafting:
                category = "Crafting";
                break;
            case Piece.PieceCategory.BuildingWorkbench:
            case Piece.PieceCategory.BuildingStonecutter:
                category = "Building";
                break;
            case Piece.PieceCategory.Furniture:
                category = "Furniture";
                break;
        }
        string near = piece.m_craftingStation != null && piece.m_craftingStation.m_name != "$piece_workbench"
            ? " near the " + Localized(piece.m_craftingStation.m_name)
            : "";
        SapCollector collector = piece.GetComponent<SapCollector>();
        string where = collector != null && collector.m_mustConnectTo != null
                       && collector.m_mustConnectTo.name == "YggdrasilRoot" ? ", on a Yggdrasil root" : "";
        return "Build with your hammer" + (category.Length > 0 ? " (" + category + " tab)" : "")
            + near + where + ": " + costs;
    }

    private static Suggestion StationSuggestion(Piece piece, Dictionary<string, int> stock, string reason)
    {
        // Ready when stock covers every counted requirement at its base amount.
        return new Suggestion
        {
            Id = piece.m_name, For = piece.m_name, Name = Localized(piece.m_name),
            Tier = Tier.Station, Reason = reason, Detail = BuildDetail(piece),
            Ready = PathRules.HasAll(piece.m_resources.Where(requirement => Counts(requirement))
                .Select(requirement => new KeyValuePair<string, int>(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount)), stock)
        };
    }

    private static List<StationExtension> StationExtensions(CraftingStation station)
    {
        // A station with no extension list gives an empty list.
        return AttachedExtensions.Invoke(station) ?? new List<StationExtension>();
    }

    private static Dictionary<string, int> Stock(Player player, List<Piece> nearby)
    {
        // Sums stack sizes by item name across the player's inventory and every container piece
        // within ScanRadius, so stacks of 50 and 30 wood give 80.
        IEnumerable<ItemDrop.ItemData> carried = nearby.Select(piece => piece.GetComponent<Container>())
            .Where(container => container != null).SelectMany(container => container.GetInventory().GetAllItems())
            .Concat(player.GetInventory().GetAllItems());
        Dictionary<string, int> stock = new Dictionary<string, int>();
        foreach (ItemDrop.ItemData item in carried)
        {
            stock.TryGetValue(item.m_shared.m_name, out int amount);
            stock[item.m_shared.m_name] = amount + item.m_stack;
        }
        return stock;
    }

    /// <summary>
    /// True when stock covers every counted requirement at base amount; quality levels are not
    /// considered.
    /// </summary>
    private static bool CanMake(Recipe recipe, Dictionary<string, int> stock) =>
        PathRules.HasAll(recipe.m_resources.Where(requirement => Counts(requirement))
            .Select(requirement => new KeyValuePair<string, int>(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount)), stock);

    private static string CraftDetail(Recipe recipe)
    {
        // The station level shown is at least 1, so a recipe with a minimum level of 0 reads as
        // the station's name followed by 1.
        string station = recipe.m_craftingStation != null
            ? " at " + Localized(recipe.m_craftingStation.m_name) + " " + Mathf.Max(recipe.m_minStationLevel, 1)
            : "";
        return "Craft" + station + ": " + Costs(recipe.m_resources);
    }

    /// <summary>
    /// Total item count needed at a quality, used as a cost for sorting and armor value. A need of
    /// 10 wood and 2 stone gives 12.
    /// </summary>
    private static int Materials(Piece.Requirement[] requirements, int quality) =>
        requirements.Where(requirement => Counts(requirement, quality)).Sum(requirement => requirement.GetAmount(quality));

    // ---------- Materials, for suggestion text ----------

    // A prefab's item data; a prefab with no item is reported once.
    private static ItemDrop.ItemData.SharedData Shared(string prefab)
    {
        GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
        if (item == null)
        {
            if (MissingItems.Add(prefab)) log.LogWarning("No item named " + prefab);
            return null;
        }
        return item.GetComponent<ItemDrop>().m_itemData.m_shared;
    }

    /// <summary>
    /// Falls back to the bare prefab text when the prefab has no item.
    /// </summary>
    private static string ItemTitle(string prefab)
    {
        ItemDrop.ItemData.SharedData item = Shared(prefab);
        return item == null ? prefab : Localized(item.m_name);
    }

    /// <summary>
    /// Lists counted requirements at base amount as "count name", joined by commas.
    /// </summary>
    private static string Costs(Piece.Requirement[] requirements)
    {
        return string.Join(", ", requirements.Where(requirement => Counts(requirement))
            .Select(requirement => requirement.m_amount + " " + Localized(requirement.m_resItem.m_itemData.m_shared.m_name)).ToArray());
    }

    private static string Localized(string name)
    {
        return Localization.instance.Localize(name);
    }

    // Player-placed pieces nearby count as built; written only when something new is added.
    private static void RecordNearbyPieces(Player player, List<Piece> nearby)
    {
        // The built set only grows here, so pieces that are later removed stay recorded.
        HashSet<string> built = Built(player);
        int before = built.Count;
        foreach (Piece piece in nearby)
            if (piece.IsPlacedByPlayer()) built.Add(piece.m_name);
        if (built.Count != before) player.m_customData[BuiltKey] = PathRules.FormatSet(built);
    }

    private static HashSet<string> Built(Player player)
    {
        // Parsed fresh on each call, so a change must be written back to persist, as
        // RecordNearbyPieces and AfterPlacePiece do.
        player.m_customData.TryGetValue(BuiltKey, out string raw);
        return PathRules.ParseSet(raw);
    }

    // ---------- Recent unlocks ----------

    private static List<KeyValuePair<string, string>> Unlocks(Player player)
    {
        // Parsed fresh from custom data on each call, so RecordUnlock appends to a new copy and
        // writes the whole list back.
        player.m_customData.TryGetValue(UnlocksKey, out string raw);
        return PathRules.ParseUnlocks(raw);
    }

    private static void RecordUnlock(Player player, string id)
    {
        // Appends the unlock with the current cause, saves the list and marks the panel for a
        // rebuild.
        List<KeyValuePair<string, string>> recent = Unlocks(player);
        recent.Add(new KeyValuePair<string, string>(id, lastCause));
        player.m_customData[UnlocksKey] = PathRules.FormatUnlocks(recent);
        dirty = true;
    }

    // Known materials, plus an entry for each known station and its level.
    private static HashSet<string> Knowledge(Player player)
    {
        // Station entries are made by PathRules.StationEntry, so known stations are compared along
        // with materials when NewDiscovery looks for changes.
        HashSet<string> known = new HashSet<string>(KnownMaterial.Invoke(player));
        foreach (KeyValuePair<string, int> station in KnownStations.Invoke(player))
            known.Add(PathRules.StationEntry(station.Key, station.Value));
        return known;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "Load")]
    private static void AfterLoad(Player __instance)
    {
        // After a player loads, takes the knowledge snapshot and clears the new-material note, so
        // the first recipe check compares against the loaded state.
        seenPlayer = __instance;
        seenKnowledge = Knowledge(__instance);
        lastMaterial = "";
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
    private static void BeforeRecipeCheck(Player __instance)
    {
        // Before the game refreshes known recipes, works out what was discovered since the last
        // snapshot and keeps it as the cause for unlocks recorded in the meantime. A non-empty
        // cause marks the panel dirty.
        if (__instance != seenPlayer) return;
        lastCause = PathRules.NewDiscovery(seenKnowledge, Knowledge(__instance));
        dirty |= lastCause.Length > 0;
        if (!materialUses.Value) return;
        // Any failure while explaining materials is logged rather than thrown out of the patched
        // game method.
        try
        {
            // A material is new when it is in the known-material set but not in the last snapshot.
            foreach (string material in KnownMaterial.Invoke(__instance).Where(material => !seenKnowledge.Contains(material)).ToList())
                ExplainMaterial(__instance, material);
        }
        catch (Exception error)
        {
            log.LogWarning("Couldn't list what a new material is used for: " + error);
        }
    }

    private static void ExplainMaterial(Player player, string material)
    {
        // Lists what a material goes into: enabled recipes, hammer pieces, smelter outputs and
        // fuel, and fermenter and cooking outputs, with duplicates removed. The full list is
        // logged, while the top-left message and the panel note show only the first MaxUses. A
        // material with no uses shows nothing.
        List<string> uses = new List<string>();
        uses.AddRange(ObjectDB.instance.m_recipes.Where(recipe => IsUsable(recipe)
            && recipe.m_resources.Any(requirement => Counts(requirement, 1) && requirement.m_resItem.m_itemData.m_shared.m_name == material))
            .Select(recipe => Localized(ItemName(recipe))));
        foreach (Piece piece in HammerPieces())
        {
            if (piece.m_resources.Any(requirement => Counts(requirement, 1) && requirement.m_resItem.m_itemData.m_shared.m_name == material))
                uses.Add(Localized(piece.m_name));
            Smelter smelter = piece.GetComponent<Smelter>();
            if (smelter != null)
            {
                uses.AddRange(smelter.m_conversion.Where(conversion => conversion.m_from != null && conversion.m_to != null
                        && conversion.m_from.m_itemData.m_shared.m_name == material)
                    .Select(conversion => Localized(conversion.m_to.m_itemData.m_shared.m_name) + " at the " + Localized(piece.m_name)));
                if (smelter.m_fuelItem != null && smelter.m_fuelItem.m_itemData.m_shared.m_name == material)
                    uses.Add("fuel for the " + Localized(piece.m_name));
            }
            Fermenter fermenter = piece.GetComponent<Fermenter>();
            if (fermenter != null)
                uses.AddRange(fermenter.m_conversion.Where(conversion => conversion.m_from != null && conversion.m_to != null
                        && conversion.m_from.m_itemData.m_shared.m_name == material)
                    .Select(conversion => Localized(conversion.m_to.m_itemData.m_shared.m_name)));
            CookingStation cooking = piece.GetComponent<CookingStation>();
            if (cooking != null)
                uses.AddRange(cooking.m_conversion.Where(conversion => conversion.m_from != null && conversion.m_to != null
                        && conversion.m_from.m_itemData.m_shared.m_name == material)
                    .Select(conversion => Localized(conversion.m_to.m_itemData.m_shared.m_name)));
        }
        uses = uses.Distinct().ToList();
        if (uses.Count == 0) return;
        string list = string.Join(", ", uses.Take(MaxUses).ToArray()) +
            (uses.Count > MaxUses ? " and " + (uses.Count - MaxUses) + " more" : "");
        string name = Localized(material);
        log.LogInfo(name + " is used for " + string.Join(", ", uses.ToArray()));
        player.Message(MessageHud.MessageType.TopLeft, name + ": used for " + list);
        lastMaterial = "<color=#ffcc66>New: " + name + "</color>\nUsed for " + list + ".";
        dirty = true;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
    private static void AfterRecipeCheck(Player __instance)
    {
        if (__instance != seenPlayer) return;
        // Takes the new snapshot and clears the cause, so each discovery is reported by one check
        // only.
        seenKnowledge = Knowledge(__instance);
        lastCause = "";
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "AddKnownRecipe")]
    private static void BeforeRecipe(Player __instance, Recipe recipe, out bool __state)
    {
        // Harmony state carries whether the recipe was already known, so the postfix records only
        // a first-time unlock.
        __state = __instance.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "AddKnownRecipe")]
    private static void AfterRecipe(Player __instance, Recipe recipe, bool __state)
    {
        // Only the local player's first-time unlocks are recorded.
        if (__state || __instance != Player.m_localPlayer) return;
        RecordUnlock(__instance, recipe.m_item.m_itemData.m_shared.m_name);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), "AddKnownPiece")]
    private static void BeforePiece(Player __instance, Piece piece, out bool __state)
    {
        // The same first-time check as for recipes, keyed by the piece name.
        __state = __instance.IsRecipeKnown(piece.m_name);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "AddKnownPiece")]
    private static void AfterPiece(Player __instance, Piece piece, bool __state)
    {
        if (__state || __instance != Player.m_localPlayer) return;
        RecordUnlock(__instance, piece.m_name);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    private static void AfterPlacePiece(Player __instance, Piece piece)
    {
        // Adds each newly placed piece to the built set and saves it. A piece already recorded
        // changes nothing and triggers no rebuild.
        if (__instance != Player.m_localPlayer) return;
        HashSet<string> built = Built(__instance);
        if (!built.Add(piece.m_name)) return;
        __instance.m_customData[BuiltKey] = PathRules.FormatSet(built);
        dirty = true;
    }

    // A material that needs a tool to gather, optionally only after a boss has fallen.
    private class Gate
    {
        /// <summary>
        /// Tool and Target are prefab names, AfterBoss is a boss prefab name, and Or is extra text
        /// appended to the gather description with its placeholders filled in.
        /// </summary>
        public readonly string Tool, Target, Where, AfterBoss, Or;

        public Gate(string tool, string target, string where, string afterBoss, string or = "")
        {
            Tool = tool;
            Target = target;
            Where = where;
            AfterBoss = afterBoss;
            Or = or;
        }
    }

    private class Boss
    {
        public readonly string Prefab;
        public readonly float TargetArmor;
        public readonly string Hint;
        public readonly HitData.DamageType Resist;
        public readonly ShieldUse Shield;
        public readonly Need[] Bring;
        /// <summary>
        /// Ranged, Arrows, Find and ResistAgainst are plain fields so table entries can override
        /// them with initializers.
        /// </summary>
        public bool Ranged;
        public int Arrows = DefaultArrows;
        public string Find = DefaultFind;
        public string ResistAgainst = "";

        public Boss(string prefab, float targetArmor, string hint, HitData.DamageType resist, ShieldUse shield, params Need[] bring)
        {
            Prefab = prefab;
            TargetArmor = targetArmor;
            Hint = hint;
            Resist = resist;
            Shield = shield;
            Bring = bring;
        }
    }

    private class Journey
    {
        public readonly string Boss, Biome;
        public readonly Step[] Steps;
        public readonly Dictionary<string, string> Finds; // by prefab: where the item is found

        public Journey(string boss, string biome, Step[] steps, Dictionary<string, string> finds)
        {
            Boss = boss;
            Biome = biome;
            Steps = steps;
            Finds = finds;
        }

        /// <summary>
        /// Compares by item name, resolving each find's prefab. The first match's text is returned
        /// with placeholders filled, or null if nothing matches.
        /// </summary>
        public string Where(string item)
        {
            foreach (KeyValuePair<string, string> where in Finds)
            {
                ItemDrop.ItemData.SharedData prefab = Shared(where.Key);
                if (prefab != null && prefab.m_name == item) return Names(where.Value);
            }
            return null;
        }
    }

    private class Step
    {
        public readonly string Prefab, Reason;

        public Step(string prefab, string reason)
        {
            Prefab = prefab;
            Reason = reason;
        }
    }

    private class Need
    {
        /// <summary>
        /// An offering: the item prefab, how many to bring, and where it is found.
        /// </summary>
        public readonly string Prefab, Where;
        public readonly int Count;

        public Need(string prefab, int count, string where)
        {
            Prefab = prefab;
            Count = count;
            Where = where;
        }
    }

    private class Shortfall
    {
        /// <summary>
        /// Item is an item name, not a prefab; Short is how many more are needed.
        /// </summary>
        public string Item;
        public int Short;
        public string Where;
    }

    private class BossGoal
    {
        /// <summary>
        /// NextBoss builds it with every need flag true, and Candidates sets a flag false when it
        /// finds a suggestion for that need.
        /// </summary>
        public string Name;
        public Journey Journey;
        public string Hint;
        public float Armor, TargetArmor;
        public List<Shortfall> Missing;
        public bool Resisted = true;
        public HitData.DamageType Resist;
        public string ResistAgainst;
        public int Have; // the strongest resistance the player already has
        public bool Armed = true;
        public List<HitData.DamageType> Weak;
        public bool Shielded = true;
        public ShieldUse Shield;
        public bool Shooting = true;
        public int Arrows;
        public bool Ranged;
        public bool Located;
        public string Find;

        /// <summary>
        /// Does not need the boss to be located; PanelText and Refresh report that separately.
        /// </summary>
        public bool Ready =>
            Armor >= TargetArmor && Missing.Count == 0 && Resisted && Armed && Shielded && Shooting;
    }

    // What can be made, built, converted and gathered right now, and how each step is described.
    private class Plan
    {
        /// <summary>
        /// Receives the known materials, station levels and built set, and the makings and gathers
        /// this Plan fills in. The helpers ask it for steps.
        /// </summary>
        public readonly Planner Planner = new Planner();
        /// <summary>
        /// One recipe per item name, built in the constructor.
        /// </summary>
        public readonly Dictionary<string, Recipe> Recipes;
        public readonly Dictionary<string, Piece> Pieces = new Dictionary<string, Piece>();
        public readonly List<Gate> OpenGates = new List<Gate>();
        /// <summary>
        /// Material name to its open gate, used for Describe's gather text.
        /// </summary>
        private readonly Dictionary<string, Gate> gatesByTarget = new Dictionary<string, Gate>();
        /// <summary>
        /// Upgrade suggestions keyed by "upgrade:" id, giving Describe their name and detail.
        /// </summary>
        private readonly Dictionary<string, Suggestion> upgrades = new Dictionary<string, Suggestion>();
        /// <summary>
        /// Describe's detail text for outputs made by a piece or collected from one.
        /// </summary>
        private readonly Dictionary<string, string> conversions = new Dictionary<string, string>();
        /// <summary>
        /// The input currently recorded for each conversion output, compared when another
        /// conversion offers the same output.
        /// </summary>
        private readonly Dictionary<string, string> conversionInputs = new Dictionary<string, string>();

        public Plan(Player player, HashSet<string> built)
        {
            // Order matters: recipes first, then open gates, then hammer pieces. AddConversion
            // leaves recipe outputs alone and ranks inputs with Obtainable, which reads the gates,
            // so the gates must be in place before the pieces are added.
            Planner.Known = new HashSet<string>(KnownMaterial.Invoke(player));
            Planner.StationLevels = new Dictionary<string, int>(KnownStations.Invoke(player));
            Planner.Built = built;
            // Among recipes for the same item, the one with the smallest yield is kept.
            Recipes = ObjectDB.instance.m_recipes.Where(IsUsable).GroupBy(ItemName)
                .ToDictionary(sameItem => sameItem.Key, sameItem => sameItem.OrderBy(recipe => recipe.m_amount).First());
            foreach (Recipe recipe in Recipes.Values)
                Planner.Makings[ItemName(recipe)] = new Making
                {
                    Station = recipe.m_craftingStation != null ? recipe.m_craftingStation.m_name : "",
                    Level = Mathf.Max(recipe.m_minStationLevel, 1),
                    Materials = Needs(recipe.m_resources, 1)
                };
            foreach (Gate gate in Gates)
            {
                ItemDrop.ItemData.SharedData tool = Shared(gate.Tool);
                ItemDrop.ItemData.SharedData target = Shared(gate.Target);
                if (tool == null || target == null) continue;
                // A gate tied to a boss stays closed until that boss's defeat key is set.
                if (gate.AfterBoss.Length > 0 && !Defeated(gate.AfterBoss)) continue;
                Planner.Gathers[target.m_name] = tool.m_name;
                gatesByTarget[target.m_name] = gate;
                OpenGates.Add(gate);
            }
            // Built pieces first, then the cheapest, so they claim what they make.
            foreach (Piece piece in HammerPieces().OrderByDescending(candidate => built.Contains(candidate.m_name))
                         .ThenBy(candidate => Materials(candidate.m_resources, 1)))
                AddPiece(piece, built);
        }

        private int Obtainable(string item)
        {
            // Ranks a conversion input: 2 if known, 1 if gatherable through an open gate, 0
            // otherwise.
            if (Planner.Known.Contains(item)) return 2;
            return Planner.Gathers.ContainsKey(item) ? 1 : 0;
        }

        private void AddPiece(Piece piece, HashSet<string> built)
        {
            // The first piece with a given name wins. Each piece registers as a making, claims its
            // station for the planner if no piece has yet, adds itself as an extension unless
            // built, and registers what its smelter, sap collector, fermenter or cooking station
            // produces.
            if (Pieces.ContainsKey(piece.m_name)) return;
            Pieces[piece.m_name] = piece;
            Planner.Makings[piece.m_name] = new Making
            {
                Station = piece.m_craftingStation != null ? piece.m_craftingStation.m_name : "",
                Materials = Needs(piece.m_resources, 1)
            };
            CraftingStation station = piece.GetComponent<CraftingStation>();
            if (station != null && !Planner.StationPieces.ContainsKey(station.m_name))
                Planner.StationPieces[station.m_name] = piece.m_name;
            StationExtension extension = piece.GetComponent<StationExtension>();
            if (extension != null && extension.m_craftingStation != null && !built.Contains(piece.m_name))
            {
                string extended = extension.m_craftingStation.m_name;
                if (!Planner.Extensions.ContainsKey(extended)) Planner.Extensions[extended] = new List<string>();
                Planner.Extensions[extended].Add(piece.m_name);
            }
            Smelter smelter = piece.GetComponent<Smelter>();
            if (smelter != null)
                foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                    AddConversion(piece, conversion.m_from, conversion.m_to, smelter.m_fuelItem);
            SapCollector collector = piece.GetComponent<SapCollector>();
            if (collector != null && collector.m_spawnItem != null)
            {
                string item = collector.m_spawnItem.m_itemData.m_shared.m_name;
                // A sap output already in the makings keeps its existing route.
                if (!Planner.Makings.ContainsKey(item))
                {
                    bool root = collector.m_mustConnectTo != null && collector.m_mustConnectTo.name == "YggdrasilRoot";
                    conversions[item] = "Collect from a " + Localized(piece.m_name) + (root ? " built on a Yggdrasil root" : "");
                    Planner.Makings[item] = new Making { Piece = piece.m_name };
                }
            }
            Fermenter fermenter = piece.GetComponent<Fermenter>();
            if (fermenter != null)
                foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion)
                    AddConversion(piece, conversion.m_from, conversion.m_to);
            CookingStation cooking = piece.GetComponent<CookingStation>();
            if (cooking != null)
                foreach (CookingStation.ItemConversion conversion in cooking.m_conversion)
                    AddConversion(piece, conversion.m_from, conversion.m_to);
        }

        // A later conversion replaces an earlier one only when its input is easier to come by.
        private void AddConversion(Piece piece, ItemDrop from, ItemDrop to, ItemDrop fuel = null)
        {
            // A smelter conversion may carry only fuel. With neither an input nor fuel, or with no
            // output, nothing is added.
            if ((from == null && fuel == null) || to == null) return;
            string output = to.m_itemData.m_shared.m_name;
            if (Planner.Makings.ContainsKey(output))
            {
                // An output from a recipe or a sap collector, which records no input, is never
                // replaced. A conversion output is replaced only by an input that ranks higher, so
                // a known input (2) replaces a gatherable one (1), while equal ranks keep the
                // first.
                if (!conversionInputs.TryGetValue(output, out string input) || from == null
                    || Obtainable(from.m_itemData.m_shared.m_name) <= Obtainable(input)) return;
            }
            if (from != null) conversionInputs[output] = from.m_itemData.m_shared.m_name;
            List<string> materials = new List<string>();
            if (from != null) materials.Add(from.m_itemData.m_shared.m_name);
            string burning = "";
            if (fuel != null)
            {
                materials.Add(fuel.m_itemData.m_shared.m_name);
                burning = ", burning " + Localized(fuel.m_itemData.m_shared.m_name);
            }
            conversions[output] = "Make at " + Localized(piece.m_name)
                + (from != null ? " from " + Localized(from.m_itemData.m_shared.m_name) : "") + burning;
            Planner.Makings[output] = new Making { Piece = piece.m_name, Materials = materials };
        }

        public string AddUpgrade(ItemDrop.ItemData item)
        {
            // Registers the next quality of a worn item as an "upgrade:" making at its recipe's
            // station and required level, with costs at that quality. It returns null when there
            // is no recipe, no station, or the item is already at max quality.
            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            int next = item.m_quality + 1;
            if (recipe == null || recipe.m_craftingStation == null || next > item.m_shared.m_maxQuality) return null;
            string id = "upgrade:" + item.m_shared.m_name;
            string station = recipe.m_craftingStation.m_name;
            int level = recipe.GetRequiredStationLevel(next);
            Planner.Makings[id] = new Making { Station = station, Level = level, Materials = Needs(recipe.m_resources, next) };
            string costs = string.Join(", ", recipe.m_resources.Where(requirement => Counts(requirement, next))
                .Select(requirement => requirement.GetAmount(next) + " " + Localized(requirement.m_resItem.m_itemData.m_shared.m_name)).ToArray());
            upgrades[id] = new Suggestion
            {
                Id = id,
                Name = "Upgrade " + Localized(item.m_shared.m_name),
                Detail = "Upgrade at " + Localized(station) + " " + level + ": " + costs
            };
            return id;
        }

        // The suggestion for the next step toward a goal, or null when no step is known.
        public Suggestion ForGoal(string goal, string ownStep, string step, Tier tier, string goalName, string reason)
        {
            // An empty step means the goal itself is next, so the own step is described with the
            // given reason; any other step reads as needed for the goal. For is then set to the
            // goal, replacing the value Describe set.
            if (step == null) return null;
            string id = step == "" ? ownStep : step;
            Suggestion suggestion = Describe(id, tier, id == ownStep ? reason : "Needed for " + goalName + ".");
            if (suggestion.Reason.Length == 0) suggestion.Reason = "Needed for " + goalName + ".";
            suggestion.For = goal;
            return suggestion;
        }

        /// <summary>
        /// Names and details a step by kind: gather ids through their gate, then upgrades, pieces
        /// and recipes, and otherwise the conversion text, which is empty if there is none. Id and
        /// For both start as the step id.
        /// </summary>
        public Suggestion Describe(string id, Tier tier, string reason)
        {
            Suggestion suggestion;
            if (id.StartsWith(Planner.GatherPrefix))
            {
                string item = id.Substring(Planner.GatherPrefix.Length);
                Gate gate = gatesByTarget[item];
                suggestion = new Suggestion
                {
                    Name = "Find " + Localized(item),
                    Detail = "",
                    Reason = reason.Length > 0
                        ? reason
                        : gate.Where + " with your " + ItemTitle(gate.Tool) + (gate.Or.Length > 0 ? ", " + Names(gate.Or) : "") + "."
                };
            }
            else if (upgrades.TryGetValue(id, out Suggestion upgrade))
                suggestion = new Suggestion { Name = upgrade.Name, Detail = upgrade.Detail, Reason = reason };
            else if (Pieces.TryGetValue(id, out Piece piece))
                suggestion = new Suggestion { Name = Localized(piece.m_name), Detail = BuildDetail(piece), Reason = reason };
            else if (Recipes.TryGetValue(id, out Recipe recipe))
                suggestion = new Suggestion { Name = Localized(id), Detail = CraftDetail(recipe), Reason = reason };
            else
            {
                conversions.TryGetValue(id, out string conversion);
                suggestion = new Suggestion { Name = Localized(id), Detail = conversion ?? "", Reason = reason };
            }
            suggestion.Id = id;
            suggestion.For = id;
            suggestion.Tier = tier;
            return suggestion;
        }
    }

    /// <summary>
    /// How a shield helps against a boss: None asks for no shield, Parry for any shield, and
    /// Strongest for one that blocks better than the best owned.
    /// </summary>
    private enum ShieldUse
    {
        None,
        Parry,
        Strongest
    }
}
