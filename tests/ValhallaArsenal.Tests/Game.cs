using System;
using System.IO;
using System.Linq;
using UnityEngine;
using ValhallaArsenal.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValhallaArsenal.Tests;

/// <summary>
/// A new world from the example host, with what it prints captured. The plugin is loaded by the
/// first game of the run, with its config in a folder of its own.
/// </summary>
public sealed class Game : IDisposable
{
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "valhalla-arsenal-tests-" + Environment.ProcessId);
    public static string LoadLog { get; private set; }

    /// <summary>What the newest world printed while it was built.</summary>
    public static string LastStart { get; private set; }

    private readonly StringWriter _out = new();
    private readonly TextWriter _was = System.Console.Out;

    public Game()
    {
        System.Console.SetOut(_out);
        if (LoadLog == null)
        {
            if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
            World = World.Start(ConfigDir);
            LoadLog = _out.ToString();
        }
        else World = World.Start();
        LastStart = _out.ToString();
        Host = new Host(World, _out);
    }

    public World World { get; }
    public Host Host { get; }
    public Player Player => World.Player;

    /// <summary>Runs the lines and returns what they printed.</summary>
    public string Run(params string[] lines)
    {
        var start = _out.GetStringBuilder().Length;
        foreach (var l in lines) Host.Run(l);
        return _out.ToString().Substring(start);
    }

    /// <summary>The guns given, one equipped and reloaded.</summary>
    public string Armed(string gun) => Run("gunsgive", "equip " + gun, "press R", "wait 200");

    public int Mag => GunController.Mag(Player.GetCurrentWeapon());

    public int Count(string item) => Player.GetInventory().CountItems(item);

    /// <summary>The live objects of that name.</summary>
    public static Transform[] Named(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == name).ToArray();

    /// <summary>All this game has printed.</summary>
    public string Output => _out.ToString();

    public void Dispose() => System.Console.SetOut(_was);
}
