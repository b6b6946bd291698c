// Stand-in for the game's chat commands, localization, popups, input and inventory screen. The
// screen is a plain object tree (see Unity.cs) that stubs/GameHost prints and clicks; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Terminal
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public class ConsoleEventArgs
    {
        private readonly string[] m_args;

        public ConsoleEventArgs(string[] args) => m_args = args;
        public int Length => m_args.Length;
        public string this[int i] => m_args[i];
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public readonly ConsoleEvent Action;

        /// <summary>Registers the chat command; the console shows no help.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Action = action;
            commands[command] = this;
        }
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    /// <summary>The stand-in game has no words of its own; plug-ins add theirs after this.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language) => m_words.Clear();

    private void AddWord(string key, string text) => m_words[key] = text;

    /// <summary>Turns each $key into its word, then $1..$n into the words given.</summary>
    public string Localize(string text, params string[] words)
    {
        text = Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
        return Regex.Replace(text, @"\$(\d+)", m =>
        {
            int index = int.Parse(m.Groups[1].Value) - 1;
            return index >= 0 && index < words.Length ? words[index] : m.Value;
        });
    }
}

public class PopupBase
{
    public string m_header, m_text;
}

public class YesNoPopup : PopupBase
{
    public delegate void PopupButtonCallback();

    public readonly PopupButtonCallback m_yesCallback, m_noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback,
        bool localizeHeader = true, bool localizeText = true)
    {
        m_header = localizeHeader ? Localization.instance.Localize(header) : header;
        m_text = localizeText ? Localization.instance.Localize(text) : text;
        m_yesCallback = yesCallback;
        m_noCallback = noCallback;
    }
}

public static class UnifiedPopup
{
    /// <summary>Popups exist only where there is a screen: a player, not a dedicated server.</summary>
    public static bool s_hasScreen;
    private static readonly Stack<PopupBase> Popups = new Stack<PopupBase>();

    public static bool IsAvailable() => s_hasScreen;
    public static void Push(PopupBase popup) => Popups.Push(popup);
    public static void Pop() { if (Popups.Count > 0) Popups.Pop(); }
    public static PopupBase Top => Popups.Count > 0 ? Popups.Peek() : null;
}

public static class ZInput
{
    /// <summary>The console has no pointer or mouse: the pointer rests at the origin, no button is held.</summary>
    public static Vector3 pointerPosition => new Vector3(0, 0, 0);
    public static bool GetMouseButton(int button) => false;
}

public static class UITooltip
{
    /// <summary>Nothing is drawn, so there is no tooltip to hide.</summary>
    public static void HideTooltip() { }
}

/// <summary>The game's chest; the inventory screen is only ever shown here without one.</summary>
public class Container { }

public class InventoryGrid : Component
{
    public enum Modifier { Select, Split, Move }

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public Func<ItemDrop.ItemData, bool> CanDropDragOntoItem;
    private Inventory m_inventory;
    private ItemDrop.ItemData m_dragItem;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        m_dragItem = dragItem;
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetHeldItem() => m_dragItem;
}

/// <summary>
/// The inventory screen on a Canvas: the player's grid, the inactive chest panel the game fills
/// when a chest opens, the crafting and info panels, and the drag of an item between grids.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }

    public InventoryGrid m_playerGrid;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_info;
    public GameObject m_dragItemPrefab;

    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;

    public static InventoryGui Create()
    {
        GameObject canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        GameObject root = Child(canvas, "Inventory_screen");
        root.SetActive(false);
        instance = root.AddComponent<InventoryGui>();
        GameObject player = Child(root, "Player");
        Child(player, "player_name").AddComponent<TMP_Text>().text = "Inventory";
        instance.m_playerGrid = Child(player, "PlayerGrid").AddComponent<InventoryGrid>();
        instance.m_playerGrid.m_onSelected = instance.OnSelectedItem;

        GameObject container = Child(root, "Container");
        container.SetActive(false);
        instance.m_container = (RectTransform)container.transform;
        instance.m_container.sizeDelta = new Vector2(570, 420);
        Child(container, "container_name").AddComponent<TMP_Text>().text = "Chest";
        Child(Child(container, "Weight"), "weight_text").AddComponent<TMP_Text>().text = "0/1000";
        GameObject takeAll = Child(container, "TakeAll");
        takeAll.AddComponent<Button>();
        Child(takeAll, "Text").AddComponent<TMP_Text>().text = "Take all";
        Child(container, "ContainerGrid").AddComponent<InventoryGrid>();

        instance.m_crafting = (RectTransform)Child(root, "Crafting").transform;
        instance.m_info = (RectTransform)Child(root, "Info").transform;
        instance.m_dragItemPrefab = new GameObject("drag_item", typeof(RectTransform));
        Child(instance.m_dragItemPrefab, "icon").AddComponent<Image>();
        Child(instance.m_dragItemPrefab, "name").AddComponent<TMP_Text>();
        Child(instance.m_dragItemPrefab, "amount").AddComponent<TMP_Text>();
        return instance;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    public static bool IsVisible() => instance != null && instance.gameObject.activeSelf;

    public void Show(Container container, int activeGroup = 1) => gameObject.SetActive(true);

    public void Hide()
    {
        SetupDragItem(null, null, 1);
        gameObject.SetActive(false);
    }

    private void Update()
    {
        if (Player.m_localPlayer != null)
            m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, m_dragItem);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// <summary>A click on the player's grid: with nothing dragged picks the item up, else drops the drag on that slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem == null)
        {
            if (item != null)
                SetupDragItem(item, grid.GetInventory(), item.m_stack);
            return;
        }
        grid.GetInventory().MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y);
        SetupDragItem(null, null, 1);
    }
}
