// The host's part: loads the plug-in as the mod loader does, then plays a short round on the stand-ins and prints
// the plug-in's log and what changed.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using CombatMode;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

// Kept with DontDestroyOnLoad, the plug-in's object survives the new scene that new Round()
// starts, which drops every object not kept.
Chainloader.Load<Plugin>();
var round = new Round();
Engine.Step();

Console.WriteLine($"  right hand from its shoulder, at rest: {RightHand()}");
Console.WriteLine("> The local player holds the stance key.");
// The press counts as wasPressedThisFrame in the next frame stepped; isPressed holds until the
// release further down.
Keyboard.current[Key.LeftAlt].Press();
Frames(20);
Console.WriteLine($"  right hand from its shoulder, in the guard: {RightHand()}");
Changes();

Console.WriteLine("> A left click at the enemy in front.");
Vector3 enemyWas = round.Enemy.transform.position;
Click();
Frames(6);
Console.WriteLine($"  right hand from its shoulder, at the punch: {RightHand()}");
Frames(14);
Console.WriteLine($"  {round.Enemy.enemyType.enemyName} pushed back from {enemyWas} to {round.Enemy.transform.position}");
Changes();

Console.WriteLine("> After the recoil, the local player turns left to the other player and clicks.");
Frames(70);
// This turns forward (0, 0, 1) into (-1, 0, 0), toward the other player.
round.Local.transform.rotation = Quaternion.AngleAxis(-90f, Vector3.up);
Click();
Frames(10);
Console.WriteLine($"  {round.Other.playerUsername}'s health: {round.Other.health}");
Changes();

Console.WriteLine("> Client 1 sends its player's stance, punch and hit; the hit lands on the local player as damage and a knockback.");
CustomMessagingManager messaging = round.Net.CustomMessagingManager;
// Player id 1 as 8 bytes, then the value 1 as a 4-byte int: 12 bytes.
messaging.Deliver("Alrora.CombatMode.Stance", 1, Round.Message(1, 1));
messaging.Deliver("Alrora.CombatMode.Punch", 1, Round.Message(1, 0));
Frames(6);
messaging.Deliver("Alrora.CombatMode.Hit", 1, Round.Message(1, -2)); // -2: the flesh hit, as on a player that cannot die
round.Local.DamagePlayerFromOtherClientServerRpc(1, Vector3.right, 1);
Vector3 localWas = round.Local.transform.position;
// Object id 100 is the local player's (100 plus client 0); the push replaces the int, 8 + 12 = 20
// bytes.
messaging.Deliver("Alrora.CombatMode.Knockback", 1, Round.Message(100, push: new Vector3(1.5f, 0f, 0f)));
Frames(40);
Console.WriteLine($"  {round.Local.playerUsername} pushed from {localWas} to {round.Local.transform.position}");
Changes();

Console.WriteLine("> The stance key is let go.");
Keyboard.current[Key.LeftAlt].Release();
Frames(20);
Changes();

// At rest the hand hangs 0.28 + 0.26 = 0.54 below the shoulder, giving (0, -0.54, 0) on an
// unturned player.
Vector3 RightHand()
{
    Transform[] bones = round.Local.thisPlayerModel.bones;
    return bones.First(b => b.name == "hand.R").position - bones.First(b => b.name == "arm.R_upper").position;
}

// Down for just the one frame its press registers in.
void Click()
{
    Mouse.current.leftButton.Press();
    Frames(1);
    Mouse.current.leftButton.Release();
}

// Each step is 1/60 s, so Frames(70) is about 1.17 s.
void Frames(int count)
{
    for (int i = 0; i < count; i++)
        Engine.Step();
}

// What was played and sent since the last look.
void Changes()
{
    foreach (AudioSource source in new[] { round.Local, round.Other }.SelectMany(p => p.itemAudio.gameObject.GetComponents<AudioSource>()))
    {
        foreach ((AudioClip clip, float volume) in source.oneShots)
            Console.WriteLine($"  sound {clip.name} at {source.transform.parent.name}, volume {volume}");
        // Cleared so the next call starts empty, as are the noises and outbox below.
        source.oneShots.Clear();
    }
    foreach (var noise in RoundManager.Instance.noises)
        Console.WriteLine($"  noise at {noise.position}, range {noise.range}");
    RoundManager.Instance.noises.Clear();
    foreach ((string name, ulong target, byte[] bytes) in round.Net.CustomMessagingManager.Outbox)
        Console.WriteLine($"  message {name} to client {target}: {BitConverter.ToString(bytes)}");
    round.Net.CustomMessagingManager.Outbox.Clear();
}
