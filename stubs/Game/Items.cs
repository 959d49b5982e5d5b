// Stand-in for the game's items: the ItemDrop component with ItemData, SharedData and ItemType, and the ObjectDB of item prefabs.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, TwoHandedWeapon,
            Torch, Shoulder, Utility, Tool, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket,
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_worldLevel;
        public Vector2i m_gridPos;

        /// Whatever is worn or held: everything but materials, food and the ammo that cannot be equipped.
        public bool IsEquipable()
        {
            var t = m_shared.m_itemType;
            return t != ItemType.None && t != ItemType.Material && t != ItemType.Consumable && t != ItemType.AmmoNonEquipable;
        }

        /// A new item of the same kind; the shared data stays shared.
        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }
}
