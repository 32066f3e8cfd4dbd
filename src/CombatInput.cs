/*
 * Each frame, the local player's stance is recomputed from the held stance key and the fight
 * conditions, and only changes are sent over the network. A pending hit check runs once the
 * per-player CombatState reports it ready, and left clicks start punches within a cooldown.
 * Harmony postfixes on the player controller dim the upper-body emote layer by the stance weight,
 * log local damage, and apply the combat pose.
 */
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CombatMode;

// Drives the local player's combat stance: toggle, punch, and hit detection.
// Keeps the local player's CombatState in sync and broadcasts stance/punch changes over the network.
internal class CombatInput : MonoBehaviour
{
    public static CombatInput Instance { get; private set; }

    /// <summary>
    /// Starting at -10 lets the first punch pass the cooldown check at startup for any cooldown up
    /// to ten seconds.
    /// </summary>
    private float lastPunch = -10f;

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        CombatNet.EnsureRegistered();

        PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null)
        {
            return;
        }

        CombatState state = CombatState.Get(player);

        // The stance can only be entered while grounded, but once active it stays on in the air;
        // releasing the key or failing CanFight drops it.
        bool shouldBeActive = CanFight(player)
            && Keyboard.current != null && Keyboard.current[Plugin.StanceKey.Value].isPressed
            && (state.Active || player.thisController.isGrounded);
        // Sending only on a change means one stance message per toggle rather than one per frame.
        if (shouldBeActive != state.Active)
        {
            state.Active = shouldBeActive;
            CombatNet.SendStance(player, shouldBeActive);
            Plugin.Log.LogDebug(shouldBeActive ? "Combat stance on." : "Combat stance off.");
        }

        if (state.ReadyToCheckHit)
        {
            if (player.isPlayerControlled && !player.isPlayerDead)
            {
                CombatHit.TryHit(player, state);
            }
            else
            {
                // A dead or uncontrolled player makes no hit; HitChecked is set instead of calling
                // TryHit.
                state.HitChecked = true;
            }
        }

        // Punch on left mouse, limited by the configured cooldown.
        if (state.Active && !state.InRecoil && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame
            && Time.time - lastPunch >= Plugin.PunchCooldown.Value)
        {
            // With a cooldown of 0.5, a punch at 3.0 blocks further punches until Time.time
            // reaches 3.5.
            lastPunch = Time.time;
            state.StartPunch();
            CombatSound.PlayPunch(player);
            CombatNet.SendPunch(player);
        }
    }

    private static bool CanFight(PlayerControllerB p)
    {
        // Holding any item, emoting, climbing, or being in a menu or chat blocks fighting.
        return p.isPlayerControlled
            && !p.isPlayerDead
            && !p.inTerminalMenu
            && !p.isTypingChat
            && !p.quickMenuManager.isMenuOpen
            && !p.inSpecialInteractAnimation
            && !p.isClimbingLadder
            && !p.inSpecialMenu
            && p.currentlyHeldObjectServer == null
            && !p.performingEmote;
    }
}

// Fades out the upper-body emote layer as the combat stance blends in.
[HarmonyPatch(typeof(PlayerControllerB), "Update")]
internal static class PlayerUpdatePatch
{
    private static void Postfix(PlayerControllerB __instance)
    {
        CombatState state = CombatState.Get(__instance);
        Animator animator = __instance.playerBodyAnimator;
        if (state.Weight <= 0f || animator == null)
        {
            return;
        }

        // A missing layer gives -1, so the weight change is skipped.
        int upperLayer = animator.GetLayerIndex("UpperBodyEmotes");
        if (upperLayer >= 0)
        {
            // A stance weight of 0.25 keeps 75% of the current emote layer weight, and a weight of
            // 1 hides it fully.
            animator.SetLayerWeight(upperLayer, animator.GetLayerWeight(upperLayer) * (1f - state.Weight));
        }
    }
}

// Logs damage taken by the local player.
[HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
internal static class PlayerDamageLogPatch
{
    private static void Postfix(PlayerControllerB __instance, int damageNumber)
    {
        // Without a network manager the comparison is against null and logs nothing.
        if (__instance == GameNetworkManager.Instance?.localPlayerController)
        {
            Plugin.Log.LogDebug($"You took {damageNumber} damage. Health: {__instance.health}");
        }
    }
}

[HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
internal static class PlayerLateUpdatePatch
{
    private static void Postfix(PlayerControllerB __instance)
    {
        // Runs for every player after the controller's own LateUpdate, so the combat pose is
        // applied last.
        CombatPose.Apply(__instance);
    }
}
