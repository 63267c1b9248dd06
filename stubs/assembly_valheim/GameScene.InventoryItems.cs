// Stand-in only: builders for the item tests: item prefabs with an icon in ObjectDB's item list (as the game's item list holds them), recipes, and a second player standing in the world.
using UnityEngine;

public static partial class GameScene
{
    public static class Kit
    {
        /// <summary>An item prefab (inactive, as a prefab is) with an icon, in ObjectDB's item list; set fills its shared data.</summary>
        public static ItemDrop Item(string prefab, string name, ItemDrop.ItemData.ItemType type, System.Action<ItemDrop.ItemData.SharedData> set = null)
        {
            var go = new GameObject(prefab);
            go.SetActive(false);
            var drop = go.AddComponent<ItemDrop>();
            var sh = drop.m_itemData.m_shared;
            sh.m_name = name;
            sh.m_itemType = type;
            sh.m_icons = new[] { Blank("icon_" + prefab) };
            set?.Invoke(sh);
            drop.m_itemData.m_durability = drop.m_itemData.GetMaxDurability();
            drop.m_itemData.m_dropPrefab = go;
            ObjectDB.instance.m_items.Add(go);
            return drop;
        }

        /// <summary>A copy of the item, as the game makes one when it gives or picks up an item.</summary>
        public static ItemDrop.ItemData Copy(ItemDrop item, int stack = 1)
        {
            var it = item.m_itemData.Clone();
            it.m_stack = stack;
            it.m_dropPrefab = item.gameObject;
            return it;
        }

        /// <summary>Another player (the player prefab, woken) standing at pos.</summary>
        public static Player OtherPlayer(string name, Vector3 pos)
        {
            var go = Object.Instantiate(Game.instance.m_playerPrefab);
            go.name = "Player";
            go.transform.position = pos;
            var p = go.GetComponent<Player>();
            p.SetPlayerName(name);
            go.SetActive(true);
            return p;
        }

        /// <summary>A recipe by hand for item, made of the given amounts of resources.</summary>
        public static Recipe Recipe(ItemDrop item, params (ItemDrop item, int amount)[] resources)
        {
            var r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + item.name;
            r.m_item = item;
            r.m_resources = new Piece.Requirement[resources.Length];
            for (int i = 0; i < resources.Length; i++) r.m_resources[i] = new Piece.Requirement { m_resItem = resources[i].item, m_amount = resources[i].amount };
            ObjectDB.instance.m_recipes.Add(r);
            return r;
        }

        /// <summary>Takes item prefabs and recipes out of ObjectDB again.</summary>
        public static void Remove(params Object[] things)
        {
            foreach (var t in things)
            {
                if (t is Recipe r) ObjectDB.instance.m_recipes.Remove(r);
                else if (t is ItemDrop d) { ObjectDB.instance.m_items.Remove(d.gameObject); Object.Destroy(d.gameObject); }
            }
        }
    }
}
