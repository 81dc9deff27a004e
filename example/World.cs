using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace CriticalPath.Example
{
    // The host's small world: items with recipes, a hammer whose table holds a workbench and its
    // extension, the first two bosses, a deer and a merchant.
    public static class World
    {
        public static void Build()
        {
            // Adding these components runs their Awake at once, which sets ObjectDB.instance,
            // ZNetScene.instance and the others. Every Item, Piece, Creature and Cost call below
            // depends on those instances.
            new GameObject("_GameMain", typeof(ObjectDB), typeof(ZNetScene), typeof(ZoneSystem), typeof(Minimap));
            // The inventory window is created only when none exists yet, so a later Build reuses
            // the existing window and whatever hangs under it.
            if (InventoryGui.instance == null) new GameObject("InventoryGui", typeof(InventoryGui));
            // The regex puts a space before each capital letter that follows a lowercase one, so
            // "DeerHide" first gets the word "Deer Hide". The Words call below then overwrites it
            // with "Deer hide", because AddWord replaces any earlier word for the same key.
            foreach (string material in new[] { "Wood", "Stone", "Flint", "DeerHide", "TrophyDeer", "HardAntler", "AncientSeed", "CopperOre" })
                Item(material, Regex.Replace(material, "(?<=[a-z])(?=[A-Z])", " "), ItemDrop.ItemData.ItemType.Material);
            Words("DeerHide", "Deer hide", "TrophyDeer", "Deer trophy", "HardAntler", "Hard antler", "AncientSeed", "Ancient seed", "CopperOre", "Copper ore");

            // The workbench station is named with the same token as its piece, "$piece_workbench".
            // Player.PlacePiece records known stations by that m_name, and an extension finds its
            // station by it.
            CraftingStation workbench = Piece("piece_workbench", "Workbench", null, Cost("Wood", 10)).gameObject.AddComponent<CraftingStation>();
            workbench.m_name = Token("piece_workbench");
            // The extension refers to the workbench object itself. When it is placed, only a
            // nearby station whose m_name matches is attached, which raises that station's
            // GetLevel from 1 to 2.
            Piece("piece_workbench_ext1", "Chopping block", workbench, Cost("Wood", 5), Cost("Flint", 5))
                .gameObject.AddComponent<StationExtension>().m_craftingStation = workbench;
            // A null station means no station is needed. The hammer is made after both pieces, so
            // when Piece tried to add them to the hammer's table, Prefab("Hammer") found nothing;
            // the table is filled here by hand instead.
            ItemDrop hammer = Recipe(Item("Hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool), null, 1, Cost("Wood", 3), Cost("Stone", 2));
            hammer.m_itemData.m_shared.m_buildPieces = new PieceTable
            {
                m_pieces = { ZNetScene.instance.GetPrefab("piece_workbench"), ZNetScene.instance.GetPrefab("piece_workbench_ext1") }
            };
            Recipe(Item("PickaxeAntler", "Antler pickaxe", ItemDrop.ItemData.ItemType.Tool), workbench, 1, Cost("Wood", 10), Cost("HardAntler", 1));
            Recipe(Item("KnifeFlint", "Flint knife", ItemDrop.ItemData.ItemType.OneHandedWeapon), null, 1, Cost("Wood", 2), Cost("Flint", 4))
                .m_itemData.m_shared.m_damages.m_pierce = 10f;
            // Level 2 is reached only with one extension attached, since GetLevel is 1 plus the
            // attached extensions.
            Recipe(Item("SpearFlint", "Flint spear", ItemDrop.ItemData.ItemType.OneHandedWeapon), workbench, 2, Cost("Wood", 5), Cost("Flint", 10))
                .m_itemData.m_shared.m_damages.m_pierce = 20f;
            ItemDrop bow = Recipe(Item("Bow", "Crude bow", ItemDrop.ItemData.ItemType.Bow), workbench, 1, Cost("Wood", 10), Cost("DeerHide", 8));
            bow.m_itemData.m_shared.m_ammoType = "$ammo_arrows";
            ItemDrop arrow = Recipe(Item("ArrowWood", "Wood arrow", ItemDrop.ItemData.ItemType.Ammo), workbench, 1, Cost("Wood", 8), Cost("Flint", 2));
            arrow.m_itemData.m_shared.m_ammoType = "$ammo_arrows";
            arrow.m_itemData.m_shared.m_damages.m_pierce = 22f;
            // Last() is the arrow recipe that Recipe just appended on the line above, so one craft
            // yields 20 arrows. Any Recipe call placed in between would move this amount onto the
            // wrong recipe.
            ObjectDB.instance.m_recipes.Last().m_amount = 20;
            Recipe(Item("ShieldWood", "Wood shield", ItemDrop.ItemData.ItemType.Shield), workbench, 1, Cost("Wood", 10))
                .m_itemData.m_shared.m_blockPower = 10f;
            // With armor 6 and 2 per level, GetArmor at quality 4 gives 6 + 3 × 2 = 12.
            ItemDrop tunic = Recipe(Item("ArmorLeatherChest", "Leather tunic", ItemDrop.ItemData.ItemType.Chest), workbench, 1, Cost("DeerHide", 6));
            tunic.m_itemData.m_shared.m_armor = 6f;
            tunic.m_itemData.m_shared.m_armorPerLevel = 2f;
            tunic.m_itemData.m_shared.m_maxQuality = 4;

            // A non-empty defeat key makes the creature a boss. That key is the global key set
            // when the creature is defeated.
            Creature("Eikthyr", "Eikthyr", "defeated_eikthyr").m_damageModifiers.m_pierce = HitData.DamageModifier.Weak;
            Creature("gd_king", "The Elder", "defeated_gdking").m_damageModifiers.m_fire = HitData.DamageModifier.Weak;
            // The empty key makes the deer an ordinary creature with no defeat key.
            Creature("Deer", "Deer", "");
            GameObject merchant = new GameObject("Merchant", typeof(Trader));
            // Token lowercases the name to "$merchant", so the word is registered under "merchant"
            // to match it.
            merchant.GetComponent<Trader>().m_name = Token("Merchant");
            Localization.instance.AddWord("merchant", "the merchant");
            // The merchant's only trade item is the deer hide item, found by prefab name.
            merchant.GetComponent<Trader>().m_items.Add(new Trader.TradeItem { m_prefab = Prefab("DeerHide").GetComponent<ItemDrop>() });
            ZNetScene.instance.m_prefabs.Add(merchant);
        }

        // A player whose saved profile holds these items, loaded as the local player at a position.
        public static Player Join(Vector3 position, params (string prefab, int amount)[] carried)
        {
            // Awake has already run here, so each AddItem below triggers the inventory's change
            // callback. That callback marks the item's name as a known material and re-checks
            // which recipes the player can learn.
            Player player = new GameObject("Player", typeof(Player)).GetComponent<Player>();
            player.transform.position = position;
            foreach ((string prefab, int amount) in carried) player.GetInventory().AddItem(Prefab(prefab), amount);
            // The local player is set before Load, so anything that runs during Load already finds
            // this player.
            Player.m_localPlayer = player;
            player.Load();
            return player;
        }

        /// <summary>
        /// Looks in ObjectDB's items first, then in ZNetScene's prefabs; the result is null when
        /// neither holds the name.
        /// </summary>
        public static GameObject Prefab(string name) => ObjectDB.instance.GetItemPrefab(name) ?? ZNetScene.instance.GetPrefab(name);

        // The panel's text as shown, rich-text tags left out; null while it's hidden.
        public static string Panel()
        {
            // Searches only the direct children of the player window's parent for an object named
            // "CriticalPathPanel".
            Transform panel = InventoryGui.instance.m_player.parent.Find("CriticalPathPanel");
            // A panel that is missing or inactive in the hierarchy gives null. Otherwise the first
            // text component among its active descendants is used, found depth first.
            TMP_Text label = panel != null && panel.gameObject.activeInHierarchy ? panel.GetComponentsInChildren<TMP_Text>(false).FirstOrDefault() : null;
            // Everything between "<" and ">" is dropped, so "<b>Wood</b> 3" reads as "Wood 3".
            return label != null ? Regex.Replace(label.text, "<[^>]*>", "") : null;
        }

        public static ItemDrop Item(string prefab, string word, ItemDrop.ItemData.ItemType type)
        {
            ItemDrop item = new GameObject(prefab, typeof(ItemDrop)).GetComponent<ItemDrop>();
            // Token turns "ArrowWood" into "$arrowwood", and Words stores the display word under
            // "arrowwood".
            item.m_itemData.m_shared.m_name = Token(prefab);
            item.m_itemData.m_shared.m_itemType = type;
            Words(prefab, word);
            ObjectDB.instance.m_items.Add(item.gameObject);
            return item;
        }

        public static ItemDrop Recipe(ItemDrop item, CraftingStation station, int level, params Piece.Requirement[] resources)
        {
            // The level becomes m_minStationLevel, and m_amount keeps its default of 1 until it is
            // changed.
            ObjectDB.instance.m_recipes.Add(new Recipe { m_item = item, m_craftingStation = station, m_minStationLevel = level, m_resources = resources });
            return item;
        }

        // A piece of the hammer's table once the hammer exists.
        public static Piece Piece(string prefab, string word, CraftingStation station, params Piece.Requirement[] resources)
        {
            Piece piece = new GameObject(prefab, typeof(Piece)).GetComponent<Piece>();
            piece.m_name = Token(prefab);
            piece.m_craftingStation = station;
            piece.m_resources = resources;
            piece.m_category = global::Piece.PieceCategory.Crafting;
            Words(prefab, word);
            ZNetScene.instance.m_prefabs.Add(piece.gameObject);
            // This adds the piece to the hammer's table only when a Hammer item already exists.
            // Pieces made earlier, like the two workbench pieces, have to be added to the table by
            // hand.
            Prefab("Hammer")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Add(piece.gameObject);
            return piece;
        }

        public static Character Creature(string prefab, string word, string defeatKey)
        {
            Character creature = new GameObject(prefab, typeof(Character)).GetComponent<Character>();
            creature.m_name = Token(prefab);
            // A creature is a boss exactly when it is given a non-empty defeat key.
            creature.m_boss = defeatKey.Length > 0;
            creature.m_defeatSetGlobalKey = defeatKey;
            Words(prefab, word);
            ZNetScene.instance.m_prefabs.Add(creature.gameObject);
            return creature;
        }

        public static Piece.Requirement Cost(string prefab, int amount) =>
            new Piece.Requirement { m_resItem = Prefab(prefab).GetComponent<ItemDrop>(), m_amount = amount };

        /// <summary>
        /// "piece_workbench" becomes "$piece_workbench", and "gd_king" becomes "$gd_king".
        /// </summary>
        public static string Token(string prefab) => "$" + prefab.ToLowerInvariant();

        // Pairs of prefab and word.
        private static void Words(params string[] pairs)
        {
            // Reads the arguments two at a time, so an odd last argument is ignored. Keys are
            // lowercased to match the part of a Token after the "$".
            for (int index = 0; index + 1 < pairs.Length; index += 2)
                Localization.instance.AddWord(pairs[index].ToLowerInvariant(), pairs[index + 1]);
        }
    }
}
