/*
 * Turns each typed line into key presses, engine frames or game commands, and after every frame
 * prints what changed for the player. Run reads the first word: hold, press and wait run their own
 * frames, with ZInput's held keys set before each one. Look, replay, equip, spawn and any other
 * line (which goes to the game console) act at once and are followed by one frame. Report empties
 * the console and message buffers. Between frames it keeps the sounds already announced, the last
 * HUD text and each target's last health, so unchanged ones are not printed again.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ValhallaArsenal.Example;

/// <summary>
/// Reads typed lines as a player would give them and runs the frames they take, printing what the
/// player sees: console output, centre messages, sounds, the HUD when it changes and the targets'
/// health when it changes.
/// </summary>
public sealed class Host
{
    private readonly TextWriter _out;
    /// <summary>
    /// Last health printed for each target; a target with no entry is printed on its first Report.
    /// </summary>
    private readonly Dictionary<Component, float> _health = new();
    /// <summary>
    /// Sources already announced while playing; a source leaves this set only when its object is
    /// destroyed.
    /// </summary>
    private readonly HashSet<AudioSource> _heard = new();
    /// <summary>
    /// Starts empty, so a first HUD with nothing drawn prints nothing.
    /// </summary>
    private string _hud = "";

    public Host(World world, TextWriter output)
    {
        World = world;
        _out = output;
    }

    public World World { get; }

    public void Run(string line)
    {
        var a = line.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        switch (a[0])
        {
            // The last word is the frame count and the words between are key names: "hold a b 30"
            // holds both keys for 30 frames. A line whose guard fails, such as one with an unknown
            // key, falls to default and goes to the console.
            case "hold" when a.Length >= 3 && int.TryParse(a[a.Length - 1], out var n) && Keys(a.Skip(1).Take(a.Length - 2), out var keys):
                Frames(n, keys);
                return;
            case "press" when a.Length == 2 && ZInput.TryGetKey(a[1], out var key):
                Frames(1, key);
                return;
            case "wait" when a.Length == 2 && int.TryParse(a[1], out var n):
                Frames(n);
                return;
            case "look" when a.Length == 2 && float.TryParse(a[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pitch):
                World.Player.m_lookPitch = -pitch;
                break;
            case "replay" when a.Length == 1:
                // Each peer does what it was sent: the calls come back as that peer's own.
                var rpc = ZRoutedRpc.instance;
                // Copying and clearing first leaves any calls sent during Receive queued for the
                // next replay instead of this loop.
                var sent = rpc.m_sent.ToArray();
                rpc.m_sent.Clear();
                foreach (var (peer, method, args) in sent) rpc.Receive(peer, method, args);
                _out.WriteLine($"Replayed {sent.Length} calls from the peers");
                break;
            case "equip" when a.Length > 1:
                // The rest of the line is rejoined so that item names with spaces still match;
                // case is ignored.
                Equip(string.Join(" ", a.Skip(1)));
                break;
            case "spawn" when a.Length == 3 && float.TryParse(a[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d):
                if (World.Spawn(a[1], d) == null) _out.WriteLine("Spawn: creature, tree, rock or player");
                break;
            default:
                World.Console.TryRunCommand(line.Trim());
                break;
        }
        Frames(1);
    }

    private static bool Keys(IEnumerable<string> names, out KeyCode[] keys)
    {
        // Unknown names become KeyCode.None, which the next line treats as failure.
        keys = names.Select(k => ZInput.TryGetKey(k, out var key) ? key : KeyCode.None).ToArray();
        return !keys.Contains(KeyCode.None);
    }

    private void Equip(string name)
    {
        var p = World.Player;
        // The first item with that name is toggled: unequipped if it is equipped, otherwise
        // equipped.
        var item = p.GetInventory().GetAllItems().Find(i => string.Equals(i.m_shared.m_name, name, System.StringComparison.OrdinalIgnoreCase));
        if (item == null) _out.WriteLine("No " + name + " in the inventory");
        else if (item.m_equipped) p.UnequipItem(item);
        else if (!p.EquipItem(item)) _out.WriteLine(name + " cannot be equipped");
    }

    public void Frames(int n, params KeyCode[] held)
    {
        for (int i = 0; i < n; i++)
        {
            ZInput.SetHeld(held);
            Engine.Frame(World.FrameTime);
            Report();
        }
    }

    private void Report()
    {
        foreach (var l in World.Console.m_chatBuffer) _out.WriteLine(l);
        World.Console.m_chatBuffer.Clear();
        foreach (var m in MessageHud.instance.m_shown) _out.WriteLine("Message: " + m);
        MessageHud.instance.m_shown.Clear();
        // Add fails for a source already in _heard, so each sound is announced once, when it is
        // first seen playing.
        foreach (var s in Object.FindObjectsOfType<AudioSource>())
            if (s.isPlaying && _heard.Add(s)) _out.WriteLine("Sound: " + s.clip.name);
        // Unity objects test false once destroyed, so their entries are dropped here.
        _heard.RemoveWhere(s => !s);

        // Labels are deduplicated by text and keep the colour of the last draw, e.g. "Ammo" drawn
        // white and then red gives "Ammo #FF0000".
        var labels = GUI.Drawn.Where(d => d.text != null).GroupBy(d => d.text).Select(g => g.Last())
            .Select(d => $"{d.text} #{ColorHex(d.color)}").ToList();
        // Draws without text are told apart only by matrix.m01: zero counts as reloading and
        // anything else as the hit marker.
        if (GUI.Drawn.Any(d => d.text == null && d.matrix.m01 == 0f)) labels.Add("reloading");
        if (GUI.Drawn.Any(d => d.text == null && d.matrix.m01 != 0f)) labels.Add("hit marker");
        var hud = string.Join(" | ", labels);
        if (hud != _hud) _out.WriteLine("HUD: " + (hud.Length > 0 ? hud : "-"));
        _hud = hud;

        foreach (var (kind, target) in World.Targets)
        {
            // Destroyed targets are skipped, and their stored health stays as it was.
            if (!target) continue;
            var h = World.Health(target);
            // Health is compared exactly, so any change in the float is printed.
            if (_health.TryGetValue(target, out var was) && was == h) continue;
            _health[target] = h;
            // The "0.##" format prints 37.5 as 37.5 and 100 as 100.
            _out.WriteLine($"{kind} health: {h:0.##}");
        }
    }

    private static string ColorHex(Color c)
    {
        // The conversion clamps and rounds each channel, so 0.5 becomes 128, written 80; alpha is
        // not printed.
        Color32 c32 = c;
        return $"{c32.r:X2}{c32.g:X2}{c32.b:X2}";
    }
}
