// A plain stand-in for the game: input, the console, the camera, the water level and the screens
// whose visibility the plugin checks. Patched methods are kept from inlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        ["Attack"] = KeyCode.Mouse0, ["Block"] = KeyCode.Mouse1, ["Hide"] = KeyCode.R, ["Crouch"] = KeyCode.LeftControl,
        ["JoyAttack"] = KeyCode.JoystickButton0, ["JoyBlock"] = KeyCode.JoystickButton1,
    };
    private static HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_previous = new HashSet<KeyCode>();

    /// <summary>The host's part: the keys held in the coming frame.</summary>
    public static void SetHeld(IEnumerable<KeyCode> keys)
    {
        s_previous = s_held;
        s_held = new HashSet<KeyCode>(keys);
    }

    /// <summary>A button's name or a key's name to the key it stands for.</summary>
    public static bool TryGetKey(string name, out KeyCode key) =>
        s_buttons.TryGetValue(name, out key) || Enum.TryParse(name, true, out key);

    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out var k) && GetKey(k);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out var k) && GetKeyDown(k);
    public static bool GetKey(KeyCode key) => s_held.Contains(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_held.Contains(key) && !s_previous.Contains(key);
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>Lines printed and not yet read off the screen by the host.</summary>
    public readonly List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }
        public string[] Args { get; }
        public Terminal Context { get; }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;

        /// <summary>
        /// This stub drops description and isCheat. The game's ConsoleCommand keeps both for its
        /// help listing and its cheat check.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }
        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal() { }

    protected virtual void Awake() => InitTerminal();

    public void AddString(string text) => m_chatBuffer.AddRange(text.TrimEnd('\n').Split('\n'));

    public void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out var cmd)) cmd.RunAction(args);
        else AddString("Unknown command " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;
    internal bool m_visible;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public static bool IsVisible() => instance && instance.m_visible;
}

public class Chat : Terminal
{
    public static Chat instance;
    internal bool m_focus;
    public bool HasFocus() => m_focus;
}

public static class InventoryGui
{
    internal static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class Menu
{
    internal static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class Minimap
{
    internal static bool s_open;
    public static bool IsOpen() => s_open;
}

public static class TextInput
{
    internal static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class StoreGui
{
    internal static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    internal static bool s_pieceSelection, s_radial;
    internal bool m_userHidden;
    public bool IsVisible() => !m_userHidden;
    public static bool IsPieceSelectionVisible() => s_pieceSelection;
    public static bool InRadial() => s_radial;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    private void Awake() => instance = this;
}

/// <summary>Follows the local player's look from behind; its field of view is set afresh each frame.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_fov = 65f;
    public float m_distance = 4f;
    public Camera m_skyCamera;
    public float m_shakeIntensity;
    private Camera m_camera;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        var p = Player.m_localPlayer;
        if (p)
        {
            transform.rotation = p.m_lookYaw * Quaternion.Euler(p.m_lookPitch, 0f, 0f);
            transform.position = p.m_eye.position - transform.forward * m_distance;
        }
        m_shakeIntensity = Mathf.MoveTowards(m_shakeIntensity, 0f, Time.deltaTime * 5f);
        m_camera.fieldOfView = m_fov;
        if (m_skyCamera) m_skyCamera.fieldOfView = m_fov;
    }

    /// <summary>Shakes the camera by strength, less with distance, not at all past range.</summary>
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        float d = Vector3.Distance(point, transform.position);
        if (d <= range) m_shakeIntensity = Mathf.Max(m_shakeIntensity, strength * (1f - d / range));
    }
}
