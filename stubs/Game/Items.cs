// Stand-in for the game's own classes (not the real game): items, the item database and a player's inventory (Player).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemUIData
{
    public string itemName;
    public Texture2D icon;

    public Texture2D GetIcon() => icon;
}

public class Item
{
    /// <summary>
    /// The prefab name that item slots refer to.
    /// </summary>
    public string name;
    public ushort itemID;
    public ItemUIData UIData;
}

public class ItemDatabase
{
    public static ItemDatabase Instance;

    public List<Item> Objects = new List<Item>();
}

public class ItemInstanceData
{
    public Guid guid;

    public ItemInstanceData(Guid guid)
    {
        this.guid = guid;
    }
}

public static class ItemInstanceDataHandler
{
    private static readonly Dictionary<Guid, ItemInstanceData> _instanceData = new Dictionary<Guid, ItemInstanceData>();

    public static void AddInstanceData(ItemInstanceData instanceData)
    {
        _instanceData[instanceData.guid] = instanceData;
    }
}

public class ItemSlot
{
    public Item prefab;
    public ItemInstanceData data;

    /// <summary>
    /// Empty for an empty slot.
    /// </summary>
    public string GetPrefabName() => prefab == null ? "" : prefab.name;
}

public class BackpackSlot : ItemSlot
{
    public enum BackpackType
    {
        NoBackpack
    }

    public BackpackType backpackType;
}

/// <summary>
/// The game's side of one player in the room (not Photon's Player): the inventory.
/// </summary>
public class Player
{
    public ItemSlot[] itemSlots = { new ItemSlot(), new ItemSlot(), new ItemSlot() };
    public BackpackSlot backpackSlot = new BackpackSlot();

    /// <summary>
    /// Puts the item into the first empty slot; false when the id is unknown or every slot is full.
    /// </summary>
    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
    {
        slot = null;
        Item item = ItemDatabase.Instance?.Objects.Find(i => i.itemID == itemID);
        if (item == null)
            return false;

        foreach (ItemSlot s in itemSlots)
        {
            if (s.prefab != null)
                continue;

            s.prefab = item;
            s.data = instanceData;
            slot = s;
            return true;
        }
        return false;
    }
}
