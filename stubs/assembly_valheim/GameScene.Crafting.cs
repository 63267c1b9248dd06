// Stand-in only: builders for the crafting tests: item prefabs registered in ObjectDB as the game's item list holds them, recipes, and crafting stations standing in the world.
using UnityEngine;

public static partial class GameScene
{
    public static class Craft
    {
        /// <summary>An item prefab (inactive, as a prefab is) in ObjectDB's item list; set fills its shared data.</summary>
        public static ItemDrop Item(string prefab, string name, ItemDrop.ItemData.ItemType type, System.Action<ItemDrop.ItemData.SharedData> set = null)
        {
            var go = new GameObject(prefab);
            go.SetActive(false);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_itemType = type;
            set?.Invoke(drop.m_itemData.m_shared);
            drop.m_itemData.m_durability = drop.m_itemData.GetMaxDurability();
            drop.m_itemData.m_dropPrefab = go;
            ObjectDB.instance.m_items.Add(go);
            return drop;
        }

        /// <summary>A recipe for item at station (null: by hand) from minLevel, made of one of each resource.</summary>
        public static Recipe Recipe(ItemDrop item, CraftingStation station, int minLevel, params ItemDrop[] resources)
        {
            var r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + item.name;
            r.m_item = item;
            r.m_craftingStation = station;
            r.m_minStationLevel = minLevel;
            r.m_resources = new Piece.Requirement[resources.Length];
            for (int i = 0; i < resources.Length; i++) r.m_resources[i] = new Piece.Requirement { m_resItem = resources[i], m_amount = 1, m_amountPerLevel = 1 };
            ObjectDB.instance.m_recipes.Add(r);
            return r;
        }

        /// <summary>A crafting station of the given level standing at pos.</summary>
        public static CraftingStation Station(string name, int level, Vector3 pos = default)
        {
            var go = new GameObject("piece_" + name);
            go.SetActive(false);
            go.transform.position = pos;
            var cs = go.AddComponent<CraftingStation>();
            cs.m_name = name;
            cs.m_level = level;
            go.SetActive(true);
            return cs;
        }

        /// <summary>Takes out what the builders above put in.</summary>
        public static void Remove(params Object[] things)
        {
            foreach (var t in things)
            {
                if (t is Recipe r) ObjectDB.instance.m_recipes.Remove(r);
                else if (t is Component c) { ObjectDB.instance.m_items.Remove(c.gameObject); Object.Destroy(c.gameObject); }
            }
        }
    }
}

public static partial class GameScene
{
    /// <summary>Pieces the player looks at: a chest and a fermenter standing in the world.</summary>
    public static class Look
    {
        public static Container Chest(int w, int h)
        {
            var go = new GameObject("piece_chest");
            go.SetActive(false);
            var c = go.AddComponent<Container>();
            c.m_width = w;
            c.m_height = h;
            go.SetActive(true);
            return c;
        }

        /// <summary>A fermenter turning from into its product over duration seconds.</summary>
        public static Fermenter Fermenter(ItemDrop from, float duration)
        {
            var go = new GameObject("fermenter");
            go.SetActive(false);
            var f = go.AddComponent<Fermenter>();
            f.m_fermentationDuration = duration;
            f.m_conversion.Add(new Fermenter.ItemConversion { m_from = from, m_to = from });
            go.SetActive(true);
            return f;
        }
    }
}
