/*
 * Checks the plug-in as Host loaded it: its settings with their defaults and clamped ranges, its
 * Harmony postfixes on the player and its hidden runner object. The other tests drive the local
 * player through held keys and frames. They check the stance and its blockers, the click that
 * swings and sends a punch, when the hit is checked, the missing-sound path and the damage log.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace CombatMode.Tests;

public class PluginTests
{
    [Fact]
    public void Loading_binds_the_settings_patches_the_player_and_starts_the_hidden_runner()
    {
        ConfigFile config = Host.Plugin.Config;
        Assert.Equal(Key.LeftAlt, ((ConfigEntry<Key>)config["Controls", "Stance key"]).Value);
        AssertRange(config["Controls", "Punch cooldown"], 0.45f, 0.1f, 3f);
        AssertRange(config["Punch", "Knockback distance"], 1.5f, 0f, 10f);
        AssertRange(config["Punch", "Knockback hop height"], 0.2f, 0f, 1f);
        // There is exactly one postfix on each method, since Host loads the plug-in only once.
        foreach (string method in new[] { "Update", "LateUpdate", "DamagePlayer" })
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), method)).Postfixes);
        GameObject runner = CombatInput.Instance.gameObject;
        Assert.Equal(("CombatMode.Runner", HideFlags.HideAndDontSave), (runner.name, runner.hideFlags));
        Assert.Contains("CombatMode 1.0.0 loaded.", Host.LoadLog);
    }

    private static void AssertRange(ConfigEntryBase entry, float standard, float min, float max)
    {
        var setting = (ConfigEntry<float>)entry;
        Assert.Equal(standard, setting.Value);
        setting.Value = max + 1f;
        Assert.Equal(max, setting.Value);
        setting.Value = min - 1f;
        Assert.Equal(min, setting.Value);
        setting.Value = standard;
    }

    [Fact]
    public void Holding_the_key_turns_the_stance_on_with_one_message_and_letting_go_turns_it_off()
    {
        Round round = Host.NewRound();
        Host.Hold(true);
        // Five held frames still give only one Stance message, sent to client 1 with player 0 and
        // 1 for on, so the stance is announced on change and not every frame.
        Host.Frames(5);
        Assert.True(CombatState.Get(round.Local).Active);
        Assert.Equal(1, Host.Count("Combat stance on."));
        var (name, target, bytes) = Assert.Single(round.Net.CustomMessagingManager.Outbox);
        var reader = new FastBufferReader(bytes);
        reader.ReadValueSafe(out ulong player);
        reader.ReadValueSafe(out int on);
        Assert.Equal(("Alrora.CombatMode.Stance", 1UL, 0UL, 1), (name, target, player, on));

        Host.Hold(false);
        Host.Frames(1);
        Assert.False(CombatState.Get(round.Local).Active);
        Assert.Equal(1, Host.Count("Combat stance off."));
    }

    [Fact]
    public void Each_blocker_keeps_the_stance_off()
    {
        // Each of these ten conditions is tried alone in a fresh round; holding an item, here a
        // GrabbableObject, is one of them.
        var blockers = new Action<PlayerControllerB>[]
        {
            p => p.isPlayerDead = true, p => p.isPlayerControlled = false, p => p.inTerminalMenu = true,
            p => p.isTypingChat = true, p => p.quickMenuManager.isMenuOpen = true, p => p.inSpecialInteractAnimation = true,
            p => p.isClimbingLadder = true, p => p.inSpecialMenu = true, p => p.performingEmote = true,
            p => p.currentlyHeldObjectServer = new GameObject("Flashlight").AddComponent<GrabbableObject>(),
        };
        foreach (Action<PlayerControllerB> block in blockers)
        {
            Round round = Host.NewRound();
            block(round.Local);
            Host.Hold(true);
            Host.Frames(2);
            Assert.Empty(round.Net.CustomMessagingManager.Outbox);
            Assert.Equal(0, Host.Count("Combat stance on."));
        }
    }

    [Fact]
    public void Entering_the_stance_needs_the_ground_and_staying_in_it_does_not()
    {
        Round round = Host.NewRound();
        CombatState state = CombatState.Get(round.Local);
        // While airborne on the first held frame the stance stays off, and the next frame, once
        // landed, turns it on. Leaving the ground afterwards keeps it on.
        round.Local.thisController.isGrounded = false;
        Host.Hold(true);
        Host.Frames(1);
        Assert.False(state.Active);
        Host.Frames(1); // the player has landed
        Assert.True(state.Active);
        round.Local.thisController.isGrounded = false;
        Host.Frames(1);
        Assert.True(state.Active);
    }

    [Fact]
    public void A_click_swings_with_the_shovel_sound_sends_a_punch_and_checks_the_hit_once_after_0_09_s()
    {
        Round round = Host.NewRound();
        Host.Hold(true);
        Host.Frames(1);
        var outbox = round.Net.CustomMessagingManager.Outbox;
        outbox.Clear();
        Host.Click();
        // The second click falls inside the 0.45 s default cooldown, so there is one swing sound
        // and one Punch message.
        Host.Click(); // inside the cooldown
        AudioSource[] sources = round.Local.itemAudio.gameObject.GetComponents<AudioSource>();
        Assert.Equal(2, sources.Length);
        // The swing plays at volume 0.9 on a second source, while the first source stays silent.
        var (clip, volume) = Assert.Single(sources[1].oneShots);
        Assert.Equal(("ShovelSwing", 0.9f), (clip.name, volume));
        Assert.Empty(sources[0].oneShots);
        Assert.Equal("Alrora.CombatMode.Punch", Assert.Single(outbox).name);

        // Click already ran one frame, so this makes 5 frames, 0.083 s, short of 0.09 s. The next
        // frame reaches 0.1 s and the hit lands, and 30 more frames bring no second hit.
        Host.Frames(4); // 5 frames, 0.083 s, after the click
        Assert.Equal(3, round.Enemy.enemyHP);
        Host.Frames(1);
        Assert.Equal(2, round.Enemy.enemyHP);
        Host.Frames(30);
        Assert.Equal(2, round.Enemy.enemyHP);
    }

    [Fact]
    public void Without_a_shovel_in_the_item_list_punches_warn_once_and_stay_silent()
    {
        Round round = Host.NewRound();
        StartOfRound.Instance.allItemsList.itemsList.Clear();
        // CombatSound keeps the swing clip and the warned flag in static fields that outlive a
        // round, so both are reset through reflection for the missing shovel to be looked up
        // again.
        foreach (string cached in new[] { "swing", "warned" })
            typeof(CombatSound).GetField(cached, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        round.Enemy.transform.position = new Vector3(0f, 0f, 10f);
        Host.Hold(true);
        Host.Frames(1);
        Host.Click();
        Host.Frames(30);
        // This click comes 31 frames, 0.52 s, after the first, past the cooldown: both punches are
        // sent, the warning appears once and no swing source is added.
        Host.Click();
        Assert.Equal(2, round.Net.CustomMessagingManager.Outbox.Count(m => m.name == "Alrora.CombatMode.Punch"));
        Assert.Equal(1, Host.Count("Shovel swing sound not found"));
        Assert.Single(round.Local.itemAudio.gameObject.GetComponents<AudioSource>());
    }

    [Fact]
    public void Damage_to_the_local_player_is_logged_and_damage_to_another_player_is_not()
    {
        Round round = Host.NewRound();
        // Only the local player's damage is logged, with the health left after it: 100 − 20 = 80.
        round.Local.DamagePlayer(20);
        round.Other.DamagePlayer(5);
        Assert.Equal(1, Host.Count("You took 20 damage. Health: 80"));
        Assert.Equal(0, Host.Count("You took 5"));
    }
}
