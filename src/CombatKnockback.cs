using GameNetcodeStuff;
using HarmonyLib;
using System.Collections;
using Unity.Netcode;
using UnityEngine;

namespace CombatMode;

// A connected punch shoves the target away from the puncher. The push runs
// on the machine that owns the target, through the target's own controller
// or navmesh agent.
internal static class CombatKnockback
{
    private const float PushDuration = 0.12f;
    // Gravity used to work out the hop's launch speed.
    private const float PlayerGravity = 38f;
    // Set after a push so the moved position is sent on.
    private static readonly AccessTools.FieldRef<PlayerControllerB, bool> forcePositionSync =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("updatePositionForNewlyJoinedClient");

    /// <summary>
    /// Only the horizontal part of the view counts, and the push always has the configured length.
    /// Looking 45° down with distance 2 still pushes 2 units flat. Looking straight down leaves
    /// nothing, and no push is sent.
    /// </summary>
    public static void Push(NetworkObject target, Vector3 direction)
    {
        float distance = Plugin.KnockbackDistance.Value;
        if (target == null || distance <= 0f)
            return;
        direction = Vector3.ProjectOnPlane(direction, Vector3.up);
        if (direction.sqrMagnitude < 0.000001f)
            return;
        Vector3 push = direction.normalized * distance;
        CombatNet.SendKnockback(target, push);
    }

    // Runs locally for objects this client owns.
    public static void ApplyIfOwner(NetworkObject target, Vector3 push)
    {
        if (target == null || !target.IsOwner)
            return;
        if (target.GetComponent<PlayerControllerB>() is { } player)
        {
            // An owned player object is moved only if it is this client's own living player.
            if (player != GameNetworkManager.Instance.localPlayerController || player.isPlayerDead)
                return;
            if (CombatInput.Instance != null)
                CombatInput.Instance.StartCoroutine(PushPlayer(player, push));
        }
        else if (target.GetComponent<EnemyAI>() is { } enemy && !enemy.isEnemyDead &&
                 CombatInput.Instance != null)
            CombatInput.Instance.StartCoroutine(PushEnemy(enemy, push));
    }

    // Covers most of the distance at once and eases out the rest.
    private static float PushCurve(float t) =>
        1f - Mathf.Pow(1f - Mathf.Clamp01(t / PushDuration), 3f);

    private static IEnumerator PushPlayer(PlayerControllerB player, Vector3 push)
    {
        CharacterController controller = player.thisController;
        // The hop only starts from the ground, never on a ladder or in a
        // special interact animation.
        float hopHeight = Plugin.KnockbackHop.Value;
        bool hopped = false;
        if (hopHeight > 0f && controller.isGrounded &&
            !player.isClimbingLadder && !player.inSpecialInteractAnimation)
        {
            // The launch speed comes from v = √(2gh), so a 0.5 hop gives √38 ≈ 6.16.
            float hopSpeed = Mathf.Sqrt(2f * PlayerGravity * hopHeight);
            player.fallValue = hopSpeed;
            player.fallValueUncapped = hopSpeed;
            player.isFallingFromJump = true;
            hopped = true;
        }
        Vector3 done = Vector3.zero;
        float t = 0f;
        while (t < PushDuration)
        {
            t += Time.deltaTime;
            if (player == null || player.isPlayerDead || player.isClimbingLadder)
                yield break;
            // Each frame moves only the difference to the curve, so the steps add up to the full
            // push even when the last frame overshoots the duration. Steps made while the
            // controller is disabled still count as done and are not made up later.
            Vector3 step = push * PushCurve(t) - done;
            done += step;
            if (controller.enabled)
                controller.Move(step);
            yield return null;
        }

        if (hopped)
        {
            // Wait for the hop to leave the ground and land again, at most
            // two seconds, then end the jump state.
            float limit = Time.time + 2f;
            // Both waits share one deadline, so together they never exceed two seconds.
            yield return new WaitUntil(() =>
                player == null || !controller.isGrounded || Time.time > limit);
            yield return new WaitUntil(() =>
                player == null || controller.isGrounded || Time.time > limit);
            if (player == null)
                yield break;
            player.isFallingFromJump = false;
            forcePositionSync(player) = true;
        }
        else
            forcePositionSync(player) = true;
    }

    private static IEnumerator PushEnemy(EnemyAI enemy, Vector3 push)
    {
        Vector3 done = Vector3.zero;
        float t = 0f;
        while (t < PushDuration)
        {
            t += Time.deltaTime;
            if (enemy == null || enemy.isEnemyDead)
                yield break;
            Vector3 step = push * PushCurve(t) - done;
            done += step;
            // Moving through the agent keeps the enemy on its navmesh.
            if (enemy.agent != null && enemy.agent.enabled && enemy.agent.isOnNavMesh)
                enemy.agent.Move(step);
            yield return null;
        }
    }
}
