// Stand-in for the game's session and UI singletons (Game, PlayerProfile, Minimap, MessageHud, Terminal, Console, Chat, Menu, GameCamera, ZInput, Localization, Utils) (Valheim), not the real ones.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public bool m_shuttingDown;
    private PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    // The game's logout: the session ends and the world's objects are unloaded (their ZDOs stay).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout()
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        ZNetScene.instance?.Shutdown();
    }
}

public partial class ZNetScene
{
    internal void Shutdown()
    {
        enabled = false;
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
            if (view != null) UnityEngine.Object.Destroy(view.gameObject);
        m_instances.Clear();
    }
}

public partial class PlayerProfile
{
    private Vector3? m_customSpawnPoint;

    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;
}

public partial class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public partial class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save, m_checked;
        public Sprite m_icon;
    }

    public static Minimap instance;
    private List<PinData> m_pins = new List<PinData>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

// Keeps what it shows: the texts of the two message fields and the list of every message (also written to standard output).
public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMPro.TMP_Text m_messageText;
    public TMPro.TMP_Text m_messageCenterText;
    public readonly List<string> m_shown = new List<string>();

    private void Awake()
    {
        instance = this;
        m_messageText = NewText("TopLeftMessage");
        m_messageCenterText = NewText("CenterMessage");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private TMPro.TMP_Text NewText(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        return go.AddComponent<TMPro.TextMeshProUGUI>();
    }

    /// <summary>
    /// The icon argument is ignored, and each message replaces its field's text at once. In the
    /// game, top-left messages are queued and shown one after another with their icon.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        (type == MessageType.Center ? m_messageCenterText : m_messageText).text = text;
        m_shown.Add(text);
        System.Console.Out.WriteLine("[" + type + "] " + text);
    }
}

// The console: a table of commands; a typed line runs the command its first word names.
public partial class Terminal : MonoBehaviour
{
    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }
    }

    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly Action<ConsoleEventArgs> m_action;

        public ConsoleCommand(string command, string description, Action<ConsoleEventArgs> action)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static bool m_cheat;
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public readonly List<string> m_lines = new List<string>();

    // The game's own "devcommands" (the cheat switch) and "spawn <prefab> [amount]"; the stand-in has no pick-up,
    // so a spawned item goes straight into the local player's inventory.
    private static readonly ConsoleCommand[] s_gameCommands =
    {
        new ConsoleCommand("devcommands", "toggles the cheat commands", a => a.Context.AddString("Dev commands: " + (m_cheat = !m_cheat))),
        new ConsoleCommand("spawn", "spawn <prefab> [amount]", a => a.Context.AddString(Spawn(a.Args))),
    };

    private static string Spawn(string[] args)
    {
        if (!m_cheat) return "spawn needs devcommands";
        GameObject prefab = args.Length > 1 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[1]) : null;
        Player player = Player.m_localPlayer;
        if (prefab == null || player == null) return "Missing object " + (args.Length > 1 ? args[1] : "");
        int amount = args.Length > 2 && int.TryParse(args[2], out int n) ? n : 1;
        if (prefab.GetComponent<ItemDrop>() != null) player.GetInventory().AddItem(prefab, amount);
        else for (int i = 0; i < amount; i++) UnityEngine.Object.Instantiate(prefab, player.transform.position + player.transform.forward * 2f, Quaternion.identity);
        return "Spawning object " + args[1];
    }

    public bool TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text ?? "", this);
        if (args.Args.Length == 0) return false;
        if (!commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + args.Args[0]);
            return false;
        }
        try { command.RunAction(args); }
        catch (Exception e) { AddString("Error in " + args.Args[0] + ": " + e); }
        return true;
    }

    public void AddString(string text)
    {
        m_lines.Add(text);
        System.Console.Out.WriteLine(text);
    }
}

public partial class Console : Terminal
{
    public static Console instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Always false in this stub; in the game it is true while the console window is open.
    /// </summary>
    public static bool IsVisible() => false;

    public void Print(string text) => AddString(text);
}

public partial class Chat : Terminal
{
    public static Chat instance;

    /// <summary>
    /// Always false in this stub; in the game it is true while the player is typing in the chat
    /// field.
    /// </summary>
    public bool HasFocus() => false;
}

public partial class Menu : MonoBehaviour
{
    /// <summary>
    /// Always false in this stub; in the game it is true while the in-game menu is shown.
    /// </summary>
    public static bool IsVisible() => false;
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    /// <summary>
    /// Always false in this stub; in the game it is true while the inventory panel is open.
    /// </summary>
    public static bool IsVisible() => false;
}

public partial class TextInput : MonoBehaviour
{
    /// <summary>
    /// Always false in this stub; in the game it is true while a text input dialog is shown.
    /// </summary>
    public static bool IsVisible() => false;
}

// Sits at the local player's eyes and looks where the player looks.
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        transform.position = p.GetEyePoint();
        if (p.GetLookDir().sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(p.GetLookDir());
    }
}

// Input read from two plain sets that a host or test fills: the buttons held and the keys pressed this frame.
public static partial class ZInput
{
    public static readonly HashSet<string> s_buttons = new HashSet<string>();
    public static readonly HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();

    public static bool GetButton(string name) => s_buttons.Contains(name);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_keysDown.Contains(key);
}

// Replaces each $word by its registered text; unknown words stay as they are.
public partial class Localization
{
    private static Localization s_instance;
    private static readonly Regex Token = new Regex(@"\$(\w+)");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    public void AddWord(string key, string text) => m_translations[key] = text;

    public string Localize(string text) =>
        string.IsNullOrEmpty(text) ? text : Token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public static partial class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        var open = new List<Transform> { aParent };
        while (open.Count > 0)
        {
            int at = searchType == IterativeSearchType.DepthFirst ? open.Count - 1 : 0;
            Transform t = open[at];
            open.RemoveAt(at);
            if (t != aParent && t.name == aName) return t;
            var children = new List<Transform>();
            foreach (Transform child in t) children.Add(child);
            if (searchType == IterativeSearchType.DepthFirst) children.Reverse();
            open.AddRange(children);
        }
        return null;
    }
}

public static partial class StringExtensionMethods
{
    // FNV-1a over the characters: the same number for the same text on every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

// Stand-in-only entry point: the game's start-up and the local player's spawn, for the host program and the tests.
public static partial class GameStandIn
{
    public static void Boot()
    {
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<Pathfinding>();
        main.AddComponent<Game>();
        main.AddComponent<MessageHud>();
        main.AddComponent<Minimap>();
        main.AddComponent<Console>();
        new GameObject("_GameCamera").AddComponent<GameCamera>();

        var spawner = new GameObject("_SpawnSystem");
        var list = spawner.AddComponent<SpawnSystemList>();
        GameObject troll = ZNetScene.instance.GetPrefab("Troll");
        if (troll != null)
            list.m_spawners.Add(new SpawnSystem.SpawnData
            {
                m_name = "Troll", m_prefab = troll, m_biome = Heightmap.Biome.BlackForest, m_maxSpawned = 1,
                m_spawnInterval = 300f, m_spawnChance = 20f, m_spawnDistance = 60f, m_spawnAtDay = false
            });
        spawner.AddComponent<SpawnSystem>().m_spawnLists.Add(list);
    }

    public static Player SpawnLocalPlayer(Vector3 position)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("Player");
        Player player = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        player.SetPlayerID(1001L, "Hilda");
        ZNet.instance.SetReferencePosition(position);
        return player;
    }
}
