// Stand-in for Valheim's console (Terminal, Console, Chat): commands register here and typed lines run through them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// Commands register themselves: each ConsoleCommand constructor stores itself in the shared static
/// table under its lower-cased name, so a later command of the same name replaces the earlier one.
/// InitTerminal runs once, from the first Terminal's Awake, and registers help, devcommands, spawn,
/// goto and env. A typed line is trimmed, ignored if blank, and split on single spaces; its first
/// word picks the command. Cheat commands run only while the shared m_cheat flag is on, unless the
/// caller skips that check. Every printed line goes to a buffer capped at 200 entries and to the
/// host's output hook. Console and Chat only set their static instance before the shared setup;
/// Chat also keeps one NPC speech line per talker until its time runs out or the talker is
/// destroyed.
/// </summary>
public abstract class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(' ');
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool OnlyAdmin;
        public bool RemoteCommand;
        public bool AlwaysRefreshTabOptions;
        private readonly ConsoleEvent action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            bool onlyAdmin = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool remoteCommand = false, bool onlyInWorld = false)
        {
            Command = command;
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            OnlyAdmin = onlyAdmin;
            m_tabOptionsFetcher = optionsFetcher;
            AlwaysRefreshTabOptions = alwaysRefreshTabOptions;
            RemoteCommand = remoteCommand;
            commands[command.ToLower()] = this;
        }

        public List<string> GetTabOptions() => m_tabOptionsFetcher?.Invoke();

        public void RunAction(ConsoleEventArgs args) => action?.Invoke(args);

        public bool IsValid(Terminal context, bool skipAllowedCheck = false) =>
            !IsCheat || skipAllowedCheck || context.IsCheatsEnabled();

        public bool ShowCommand(Terminal context) => !IsSecret && IsValid(context);
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;
    protected static bool m_terminalInitialized;
    public List<string> m_chatBuffer = new List<string>();
    public List<string> m_commandList = new List<string>();

    protected virtual void Awake() => InitTerminal();

    public static void InitTerminal()
    {
        if (m_terminalInitialized)
            return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            List<string> list = commands.Values.Where(c => c.ShowCommand(args.Context))
                .Select(c => c.Command + " - " + c.Description).ToList();
            list.Sort();
            foreach (string line in list)
                args.Context.AddString(line);
        });
        new ConsoleCommand("devcommands", "enables cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
            args.Context.AddString("WARNING: using any dev commands is not recommended and is done at your own risk.");
            args.Context.updateCommandList();
        });
        // As the game does: 2 m ahead at chest height, a pile scattered within 0.5 m; "p" picks each up at once.
        new ConsoleCommand("spawn", "[amount] [level] [p] - spawn something (p: pick it up)", args =>
        {
            Player player = Player.m_localPlayer;
            if (args.Length <= 1 || !ZNetScene.instance || !player)
                return;
            int amount = args.Length > 2 && int.TryParse(args[2], out int n) ? n : 1;
            int level = args.Length > 3 && int.TryParse(args[3], out int l) ? l : 1;
            GameObject prefab = ZNetScene.instance.GetPrefab(args[1]);
            player.Message(MessageHud.MessageType.TopLeft, (prefab ? "Spawning object " : "Missing object ") + args[1]);
            for (int i = 0; prefab && i < amount; i++)
            {
                Vector3 scatter = amount == 1 ? Vector3.zero : UnityEngine.Random.insideUnitSphere * 0.5f;
                GameObject go = Instantiate(prefab, player.transform.position + player.transform.forward * 2f + Vector3.up + scatter, Quaternion.identity);
                if (level > 1)
                    go.GetComponent<Character>()?.SetLevel(level);
                if (level > 1 && go.GetComponent<ItemDrop>() is ItemDrop drop)
                {
                    drop.m_itemData.m_quality = Mathf.Min(level, 4);
                    drop.Save();
                }
                if (args.Args.Contains("p"))
                    player.Pickup(go, false, false);
            }
        }, isCheat: true);
        // As the game's cheat does: a distant teleport to x, z at the player's height.
        new ConsoleCommand("goto", "[x,z] - teleport", args =>
        {
            Player player = Player.m_localPlayer;
            if (args.Length < 3 || !player || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                args.Context.AddString("Syntax /goto x y");
            else
                player.TeleportTo(new Vector3(x, player.transform.position.y, z), player.transform.rotation, true);
        }, true);
        // As the game's cheat does: forces the named environment; alone, the place's weather comes back.
        new ConsoleCommand("env", "[env] - override environment", args =>
        {
            if (!EnvMan.instance)
                return;
            EnvMan.instance.m_debugEnv = args.Length > 1 ? string.Join(" ", args.Args.Skip(1)) : "";
            args.Context.AddString(args.Length > 1 ? "Setting debug environment: " + EnvMan.instance.m_debugEnv : "Disabling debug environment");
        }, isCheat: true);
    }

    public bool IsCheatsEnabled() => m_cheat;

    public void updateCommandList()
    {
        m_commandList = commands.Values.Where(c => c.ShowCommand(this)).Select(c => c.Command).ToList();
        m_commandList.Sort();
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string word = text.Split(' ')[0];
        if (commands.TryGetValue(word.ToLower(), out ConsoleCommand command))
        {
            if (command.IsValid(this, skipAllowedCheck))
                command.RunAction(new ConsoleEventArgs(text, this));
            else if (!silentFail)
                AddString("'" + word + "' is not valid in the current context.");
        }
        else if (!silentFail)
        {
            AddString("'" + word + "' is not a recognized command. Type 'help' to see a list of valid commands.");
        }
    }

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_chatBuffer.Count > 200)
            m_chatBuffer.RemoveAt(0);
        StandIn.GameHost.Output?.Invoke(text);
    }

    public void Print(string text) => AddString(text);

    public void InputText(string text)
    {
        if (string.IsNullOrEmpty(text.Trim()))
            return;
        TryRunCommand(text.Trim());
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public static bool IsVisible() => instance && instance.m_visible;
}

public class Chat : Terminal
{
    public class NpcText
    {
        public string m_topic;
        public string m_text;
        public GameObject m_gameObject;
        public Vector3 m_offset;
        public float m_ttl;
    }

    public static Chat instance;
    public bool m_focused;
    public List<NpcText> m_npcTexts = new List<NpcText>();

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public bool HasFocus() => m_focused;

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        m_npcTexts.RemoveAll(t => t.m_gameObject == talker);
        m_npcTexts.Add(new NpcText { m_gameObject = talker, m_offset = offset, m_ttl = ttl, m_topic = topic, m_text = text });
        StandIn.GameHost.Output?.Invoke((talker ? talker.name + ": " : "") + text);
    }

    private void Update()
    {
        foreach (NpcText t in m_npcTexts)
            t.m_ttl -= Time.deltaTime;
        m_npcTexts.RemoveAll(t => t.m_ttl <= 0f || !t.m_gameObject);
    }
}
