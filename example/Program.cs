// The host's part: loads the plug-in as the mod loader does, then plays a short round on the stand-ins and prints
// the plug-in's log and what changed.
using System;
using BepInEx.Bootstrap;
using CombatMode;
using UnityEngine;
using UnityEngine.InputSystem;

Chainloader.Load<Plugin>();
var round = new Round();
Engine.Step();

Console.WriteLine("> The local player holds the stance key.");
Keyboard.current[Key.LeftAlt].Press();
Frames(20);
Changes();

Console.WriteLine("> A left click at the enemy in front.");
Click();
Frames(10);
Changes();

Console.WriteLine("> After the recoil, the local player turns left to the other player and clicks.");
Frames(70);
round.Local.transform.rotation = Quaternion.AngleAxis(-90f, Vector3.up);
Click();
Frames(10);
Console.WriteLine($"  {round.Other.playerUsername}'s health: {round.Other.health}");
Changes();

Console.WriteLine("> The stance key is let go.");
Keyboard.current[Key.LeftAlt].Release();
Frames(20);
Changes();

void Click()
{
    Mouse.current.leftButton.Press();
    Frames(1);
    Mouse.current.leftButton.Release();
}

void Frames(int count)
{
    for (int i = 0; i < count; i++)
        Engine.Step();
}

// What was played and sent since the last look.
void Changes()
{
    foreach (AudioSource source in round.Local.itemAudio.gameObject.GetComponents<AudioSource>())
    {
        foreach ((AudioClip clip, float volume) in source.oneShots)
            Console.WriteLine($"  sound {clip.name}, volume {volume}");
        source.oneShots.Clear();
    }
    foreach (var noise in RoundManager.Instance.noises)
        Console.WriteLine($"  noise at {noise.position}, range {noise.range}");
    RoundManager.Instance.noises.Clear();
    foreach ((string name, ulong target, byte[] bytes) in round.Net.CustomMessagingManager.Outbox)
        Console.WriteLine($"  message {name} to client {target}: {BitConverter.ToString(bytes)}");
    round.Net.CustomMessagingManager.Outbox.Clear();
}
