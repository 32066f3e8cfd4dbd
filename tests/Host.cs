// The host's part for the tests: the plug-in loaded once, as the mod loader does (its patches are applied once),
// its log captured, and a fresh round for each test.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CombatMode.Tests;

internal static class Host
{
    private static readonly StringWriter log = new();
    public static readonly Plugin Plugin;
    public static readonly string LoadLog;

    static Host()
    {
        Console.SetOut(log);
        Plugin = Chainloader.Load<Plugin>();
        LoadLog = log.ToString();
    }

    public static string Log => log.ToString();

    public static int Count(string line) => Log.Split('\n').Count(l => l.Contains(line));

    // A new round after a long frame, so that what the last one left running has ended and the cooldown has passed.
    public static Round NewRound(bool asHost = true)
    {
        Hold(false);
        Mouse.current.leftButton.Release();
        var round = new Round(asHost);
        Engine.Step(5f);
        Engine.Step();
        log.GetStringBuilder().Clear();
        return round;
    }

    public static void Hold(bool stance)
    {
        ButtonControl key = Keyboard.current[Plugin.StanceKey.Value];
        if (stance)
            key.Press();
        else
            key.Release();
    }

    public static void Click()
    {
        Mouse.current.leftButton.Press();
        Engine.Step();
        Mouse.current.leftButton.Release();
    }

    // In the stance, a click, then the frames until the hit check has run.
    public static void Punch()
    {
        Hold(true);
        Frames(1);
        Click();
        Frames(6);
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
            Engine.Step();
    }
}
