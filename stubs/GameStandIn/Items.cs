// Stand-in for the game's items, inventories and local player, and its character saves under --data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

/// <summary>
/// Unlike the game's ItemDrop, which is a component on a dropped item's object, this is a plain
/// class that only holds ItemData.
/// </summary>
public class ItemDrop
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name;
            public int m_maxStackSize = 50;
            public bool m_questItem;
            public Sprite m_icon;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public bool IsSameType(ItemData other) => other != null && other.m_shared.m_name == m_shared.m_name && other.m_quality == m_quality;
        public Sprite GetIcon() => m_shared.m_icon;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;

    /// <summary>The name and background only show in the game's panels, which are not drawn here.</summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public void RemoveAll() => m_inventory.Clear();
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public void RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    /// <summary>
    /// Fills stacks of the same item up to its max stack, then empty slots. On a partial add the
    /// rest stays in the item's m_stack and the result is false.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.IsSameType(item)))
        {
            int moved = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack == 0)
                return true;
        }
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) != null)
                    continue;
                ItemDrop.ItemData placed = item.m_stack > item.m_shared.m_maxStackSize ? item.Clone() : item;
                placed.m_stack = Math.Min(item.m_stack, item.m_shared.m_maxStackSize);
                placed.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(placed);
                if (placed == item)
                    return true;
                item.m_stack -= placed.m_stack;
            }
        }
        return false;
    }

    /// <summary>Moves the whole item here; whatever does not fit stays where it was.</summary>
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        fromInventory.m_inventory.Remove(item);
        if (!AddItem(item))
            fromInventory.m_inventory.Add(item);
    }

    /// <summary>Moves an amount of the item to slot x,y: an empty slot or a stack of the same item.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData target = GetItemAt(x, y);
        amount = Math.Min(amount, item.m_stack);
        if (target == item)
            return true;
        if (target == null)
        {
            ItemDrop.ItemData moved = item;
            if (amount < item.m_stack)
            {
                moved = item.Clone();
                moved.m_stack = amount;
                item.m_stack -= amount;
            }
            else
            {
                fromInventory.m_inventory.Remove(item);
            }
            moved.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(moved);
            return true;
        }
        if (!target.IsSameType(item))
            return false;
        int n = Math.Min(amount, target.m_shared.m_maxStackSize - target.m_stack);
        target.m_stack += n;
        item.m_stack -= n;
        if (item.m_stack == 0)
            fromInventory.m_inventory.Remove(item);
        return n > 0;
    }

    public void Save(ZPackage pkg)
    {
        // The record holds only these seven fields per item, with no version number in front,
        // unlike the game's Inventory.Save, so a save written here and one written by the game
        // cannot be read by each other.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_shared.m_name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_shared.m_maxStackSize);
            pkg.Write(item.m_shared.m_questItem);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            item.m_shared.m_name = pkg.ReadString();
            item.m_stack = pkg.ReadInt();
            item.m_shared.m_maxStackSize = pkg.ReadInt();
            item.m_shared.m_questItem = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            m_inventory.Add(item);
        }
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

/// <summary>
/// Player derives straight from MonoBehaviour here, without the game's Humanoid and Character
/// layers, and keeps only an inventory, an equipped list, a name, an id and custom data.
/// </summary>
public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    private readonly List<ItemDrop.ItemData> m_equipped = new List<ItemDrop.ItemData>();
    internal string m_name;
    internal long m_playerID;

    public Inventory GetInventory() => m_inventory;
    public string GetPlayerName() => m_name;
    public long GetPlayerID() => m_playerID;
    public ZDOID GetZDOID() => ZNet.LocalCharacterID;
    public bool IsItemEquiped(ItemDrop.ItemData item) => m_equipped.Contains(item);
    /// <summary>
    /// The triggerEquipEffects argument is ignored in this stub; the item is only taken out of the
    /// equipped list.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects) => m_equipped.Remove(item);
    /// <summary>
    /// The message type is ignored and the text goes to the console, whereas the game shows it on
    /// its message HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine("[message] " + msg);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => Console.WriteLine($"[host] {m_name} spawned");
}

/// <summary>The character's save: player id, inventory and custom data, one file per name under --data.</summary>
public class Game
{
    public static Game instance { get; private set; }

    private readonly string m_profilePath;

    public Game(string playerName)
    {
        instance = this;
        m_profilePath = Path.Combine(SaveSystem.DataFolder, "characters", playerName + ".character");
    }

    /// <summary>Loads the saved character, or makes a new one holding the given items.</summary>
    public Player SpawnPlayer(string playerName, IEnumerable<ItemDrop.ItemData> newItems)
    {
        Player player = new GameObject(playerName).AddComponent<Player>();
        player.m_name = playerName;
        if (File.Exists(m_profilePath))
        {
            ZPackage pkg = new ZPackage(File.ReadAllBytes(m_profilePath));
            player.m_playerID = pkg.ReadLong();
            player.GetInventory().Load(pkg);
            for (int i = pkg.ReadInt(); i > 0; i--)
                player.m_customData[pkg.ReadString()] = pkg.ReadString();
        }
        else
        {
            player.m_playerID = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
            foreach (ItemDrop.ItemData item in newItems)
                player.GetInventory().AddItem(item);
        }
        Player.m_localPlayer = player;
        player.OnSpawned();
        return player;
    }

    /// <summary>
    /// Both flags are ignored in this stub: every call writes the whole profile to the file, and
    /// nothing else happens.
    /// </summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool closeSession)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
            return;
        ZPackage pkg = new ZPackage();
        pkg.Write(player.GetPlayerID());
        player.GetInventory().Save(pkg);
        pkg.Write(player.m_customData.Count);
        foreach (KeyValuePair<string, string> kv in player.m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(m_profilePath));
        File.WriteAllBytes(m_profilePath, pkg.GetArray());
    }
}

public static class FileHelpers
{
    public enum FileSource { Local }
}

public static class SaveSystem
{
    /// <summary>The --data folder.</summary>
    public static string DataFolder = "gamedata";

    public static string GetWorldsSaveRootPath(FileHelpers.FileSource source) => Path.Combine(DataFolder, "worlds");
}
