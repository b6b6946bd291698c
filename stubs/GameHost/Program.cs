// Stand-in for the game's executable and the mod loader's host part: starts or joins a world,
// loads the plug-ins, runs the frame loop and turns typed lines into game input. See HOST.md.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    private static readonly Dictionary<string, string> Options = new Dictionary<string, string>();
    private static readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
    private static ZNet _net;

    private static int Main(string[] args)
    {
        Start(args);
        BlockingCollection<string> lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
                lines.Add(line);
            lines.Add("quit");
        }) { IsBackground = true }.Start();

        // One line a frame, so each action sees the frame that the one before it left.
        while (true)
        {
            lines.TryTake(out string line);
            int? exitCode = Frame(line);
            if (exitCode != null)
                return exitCode.Value;
            Thread.Sleep(20);
        }
    }

    /// <summary>Loads the plug-ins, then hosts or joins the world as the options say.</summary>
    public static void Start(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            string key = args[i].TrimStart('-');
            string value = key == "dedicated" || key == "no-plugins" ? "" : args[++i];
            if (key == "item")
                Items.Add(ParseItem(value));
            else
                Options[key] = value;
        }
        string name = Option("name", "Player");
        SaveSystem.DataFolder = Option("data", "gamedata");

        if (!Options.ContainsKey("no-plugins"))
            LoadPlugins();
        Localization.instance.SetupLanguage(Option("language", "English"));

        bool dedicated = Options.ContainsKey("dedicated");
        if (!dedicated)
        {
            InventoryGui.Create();
            UnifiedPopup.s_hasScreen = true;
        }
        new Game(name);
        string[] pos = Option("pos", "0,0").Split(',');
        Vector3 position = new Vector3(float.Parse(pos[0], CultureInfo.InvariantCulture), 0, float.Parse(pos[1], CultureInfo.InvariantCulture));
        Action spawn = () =>
        {
            _net.SetLocalPosition(position);
            Game.instance.SpawnPlayer(name, Items);
        };

        if (Options.TryGetValue("world", out string world))
        {
            ZNet.World = new World(world);
            _net = new ZNet(true, name, Option("account", name), position);
            int port = int.Parse(Option("port", "2456"));
            _net.StartServer(port);
            Console.WriteLine($"[host] World {world} hosted on 127.0.0.1:{port}");
            if (!dedicated)
                spawn();
        }
        else
        {
            string[] address = Option("join", "127.0.0.1:2456").Split(':');
            _net = new ZNet(false, name, Option("account", name), position) { m_onServerReady = spawn };
            _net.Connect(address[0], int.Parse(address[1]));
        }
    }

    /// <summary>One frame: the network, one action, the behaviours. Returns the exit code once the program ends.</summary>
    public static int? Frame(string line)
    {
        _net.Update();
        if (ZNet.GetConnectionStatus() >= ZNet.ConnectionStatus.ErrorVersion)
        {
            Console.WriteLine($"[host] Connection failed: {ZNet.GetConnectionStatus()}");
            Game.instance.SavePlayerProfile(true, true);
            Leave();
            return 1;
        }
        if (line?.Trim() == "quit")
        {
            Game.instance.SavePlayerProfile(true, true);
            Leave();
            return 0;
        }
        if (line != null)
            Act(line.Trim());
        MonoBehaviour.RunFrame();
        return null;
    }

    private static string Option(string key, string fallback) => Options.TryGetValue(key, out string value) ? value : fallback;

    private static ItemDrop.ItemData ParseItem(string spec)
    {
        string[] parts = spec.Split(':');
        ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = int.Parse(parts[1]) };
        item.m_shared.m_name = parts[0];
        item.m_shared.m_maxStackSize = parts.Length > 2 ? int.Parse(parts[2]) : 50;
        item.m_shared.m_questItem = parts.Length > 3 && parts[3] == "quest";
        return item;
    }

    /// <summary>As the loader does: every [BepInPlugin] type of the plug-in becomes a component, so its Awake runs.</summary>
    private static void LoadPlugins()
    {
        // Only this one assembly is loaded, and each plug-in type gets a GameObject of its own;
        // BepInEx instead scans its plugins folder, orders the plug-ins by their declared
        // dependencies and adds them all as components of its single manager object.
        Assembly plugin = Assembly.Load(new AssemblyName("GalviVik"));
        foreach (Type type in plugin.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            new GameObject(type.Name).AddComponent(type);
    }

    private static void Leave()
    {
        int timers = MonoBehaviour.DestroyAll();
        _net.Shutdown();
        Console.WriteLine($"[host] quit: {timers} timer(s) and {Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Count > 0)} patched method(s) left");
    }

    private static void Act(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return;
        Player player = Player.m_localPlayer;
        if (line.StartsWith("/"))
        {
            words[0] = words[0].Substring(1);
            if (Terminal.commands.TryGetValue(words[0], out Terminal.ConsoleCommand command))
                command.Action(new Terminal.ConsoleEventArgs(words));
            else
                Console.WriteLine($"[host] Unknown command: {words[0]}");
        }
        else if ((words[0] == "yes" || words[0] == "no") && UnifiedPopup.Top is YesNoPopup popup)
        {
            if (words[0] == "yes")
                popup.m_yesCallback();
            else
                popup.m_noCallback();
        }
        else if (words[0] == "tab" && InventoryGui.instance != null)
        {
            if (InventoryGui.IsVisible())
                InventoryGui.instance.Hide();
            else
                InventoryGui.instance.Show(null);
        }
        else if (words[0] == "drop" && player != null && words.Length == 3)
        {
            ItemDrop.ItemData item = player.GetInventory().GetItemAt(int.Parse(words[1]), int.Parse(words[2]));
            player.GetInventory().RemoveItem(item);
            Console.WriteLine(item == null ? "[host] Nothing there" : $"[host] Dropped {item.m_shared.m_name} x{item.m_stack}");
        }
        else if (words[0] == "move" && words.Length == 3)
        {
            _net.SetLocalPosition(new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), 0, float.Parse(words[2], CultureInfo.InvariantCulture)));
        }
        else if (words[0] == "screen")
        {
            PrintScreen();
        }
        else if ((words[0] == "click" || words[0] == "rclick") && words.Length == 4)
        {
            InventoryGrid grid = VisibleGrids().ElementAtOrDefault(int.Parse(words[1]) - 1);
            Vector2i pos = new Vector2i(int.Parse(words[2]), int.Parse(words[3]));
            ItemDrop.ItemData item = grid?.GetInventory()?.GetItemAt(pos.x, pos.y);
            if (grid == null)
                Console.WriteLine($"[host] No grid {words[1]} on screen");
            else if (words[0] == "click")
                grid.m_onSelected?.Invoke(grid, item, pos, InventoryGrid.Modifier.Select);
            else
                grid.m_onRightClick?.Invoke(grid, item, pos);
        }
        else if (words[0] == "press" && words.Length > 1)
        {
            string label = line.Substring(6).Trim();
            Button button = Visible<Button>().FirstOrDefault(b => Label(b) == label);
            if (button == null || !button.interactable)
                Console.WriteLine($"[host] No button {label} to press");
            else
                button.onClick.Invoke();
        }
        else
        {
            Console.WriteLine($"[host] Unknown action: {line}");
        }
    }

    /// <summary>The active objects' components, depth first from the screen's canvas.</summary>
    private static IEnumerable<T> Visible<T>()
    {
        Transform canvas = InventoryGui.instance?.transform.parent;
        return canvas == null ? Enumerable.Empty<T>() : canvas.GetComponentsInChildren<T>(false);
    }

    private static List<InventoryGrid> VisibleGrids() => Visible<InventoryGrid>().ToList();

    private static string Label(Button button) =>
        button.GetComponentInChildren<TMP_Text>(true)?.text ?? button.GetComponentInChildren<Text>(true)?.text;

    private static void PrintScreen()
    {
        int n = 0;
        foreach (InventoryGrid grid in VisibleGrids())
        {
            TMP_Text title = grid.transform.parent.GetComponentsInChildren<TMP_Text>(false)
                .FirstOrDefault(t => t.gameObject.name.ToLowerInvariant().Contains("name"));
            IEnumerable<string> slots = (grid.GetInventory()?.GetAllItems() ?? new List<ItemDrop.ItemData>())
                .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                .Select(i => $"{i.m_gridPos.x},{i.m_gridPos.y} {i.m_shared.m_name} x{i.m_stack}{(i == grid.GetHeldItem() ? " (held)" : "")}");
            Console.WriteLine($"[screen] grid {++n} \"{title?.text}\": {string.Join("; ", slots)}");
        }
        foreach (Button button in Visible<Button>())
            Console.WriteLine($"[screen] button \"{Label(button)}\" {(button.interactable ? "enabled" : "disabled")}");
        if (UnifiedPopup.Top != null)
            Console.WriteLine($"[screen] popup \"{UnifiedPopup.Top.m_header}\": {UnifiedPopup.Top.m_text}");
        Console.WriteLine("[screen] end");
    }
}
