using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace CombatMode;

// A punch is a short sphere cast: it damages the nearest hittable thing the
// crosshair is over. Enemy damage goes through the enemy's own Hit, player
// damage through DamagePlayerFromOtherClientServerRpc.
internal static class CombatHit
{
    // Surface codes below zero mark non-scenery hits; scenery hits use the
    // index of the matching footstep surface.
    public const int SurfaceNone = -1;
    public const int SurfaceEnemy = -2;
    public const int SurfacePlayer = -3;

    // The layers the punch sphere reaches; room and collider hits are
    // skipped below and only count as scenery.
    private const int HitMask = (1 << 3) | (1 << 6) | (1 << RoomLayer) | (1 << CollidersLayer) |
                                (1 << 19) | (1 << 21) | (1 << 23) | (1 << 30);
    private const int RoomLayer = 8;
    private const int CollidersLayer = 11;
    private const int SceneryMask = (1 << RoomLayer) | (1 << CollidersLayer);

    /// <summary>
    /// The sphere has a 0.25 radius and is swept 1 unit from the camera, so a target counts if part
    /// of it lies about 1.25 units ahead of the eye.
    /// </summary>
    private const float Radius = 0.25f;
    private const float Reach = 1f;
    private const int Damage = 1;

    /// <summary>
    /// The flag is set before casting, so a swing that finds nothing is still not checked a second
    /// time.
    /// </summary>
    public static void TryHit(PlayerControllerB player, CombatState state)
    {
        // Each swing is checked once.
        state.HitChecked = true;

        Transform cam = player.gameplayCamera.transform;
        Vector3 start = cam.position;
        Vector3 dir = cam.forward;

        // Everything along the cast, nearest first. The first hittable target
        // not blocked by level geometry takes the punch.
        foreach (RaycastHit hit in Physics.SphereCastAll(start, Radius,
                     dir, Reach, HitMask, QueryTriggerInteraction.Collide)
                     .OrderBy(h => h.distance))
        {
            int layer = hit.transform.gameObject.layer;
            if (layer == RoomLayer || layer == CollidersLayer)
                continue;
            if (hit.transform == player.transform)
                continue;
            // A collider that already overlaps the sphere at the start comes back with a zero
            // point. Such hits skip the line-of-sight test because there is no point to test
            // against.
            if (hit.transform.TryGetComponent(out IHittable hittable) &&
                !(hit.point != Vector3.zero &&
                  Physics.Linecast(start, hit.point, out _,
                      StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                      QueryTriggerInteraction.Ignore)))
            {
                // For those hits the effect point is placed half a unit ahead of the camera.
                Vector3 point = hit.point != Vector3.zero
                    ? hit.point
                    : start + dir * 0.5f;
                // A target that refuses the hit lets the loop go on to the next, farther one.
                if (TryHitTarget(player, state, hit.transform, hittable, dir, point))
                    return;
            }
        }

        // Nothing hittable: check room and collider geometry for the hit feedback.
        if (Physics.Raycast(start, dir, out RaycastHit surfaceHit, Reach,
                SceneryMask,
                QueryTriggerInteraction.Ignore))
        {
            Plugin.Log.LogDebug($"Punch hit scenery: {surfaceHit.collider.name}");
            OnHit(player, state, SurfaceIndex(surfaceHit.collider), surfaceHit.point);
        }
    }

    // Returns true once the punch has something to react to.
    private static bool TryHitTarget(PlayerControllerB player, CombatState state,
        Transform t, IHittable hittable, Vector3 dir, Vector3 point)
    {
        if (t.GetComponent<EnemyAICollisionDetect>() is { } col)
        {
            EnemyAI owner = col.mainScript;
            if (owner == null || owner.isEnemyDead)
                return false;
            // With the hangar doors closed, no punch crosses between the ship
            // and the outside.
            if (StartOfRound.Instance.hangarDoorsClosed &&
                owner.isInsidePlayerShip != player.isInHangarShipRoom)
                return false;
            int before = owner.enemyHP;
            // A refused hit also passes the punch on to the next candidate.
            if (!hittable.Hit(Damage, dir, player, true, -1))
                return false;
            // Only a drop in HP shows that the hit actually did damage.
            bool connected = owner.enemyType != null &&
                             owner.enemyType.canDie &&
                             owner.enemyHP < before;
            if (connected)
                CombatKnockback.Push(owner.NetworkObject, dir);
            Plugin.Log.LogDebug($"Punch hit enemy {owner.enemyType?.enemyName ?? owner.name}: HP {before} -> {owner.enemyHP}" +
                (connected ? "" : " (no damage, no knockback)"));
            OnHit(player, state, SurfaceEnemy, point);
            return true;
        }

        if (t.GetComponent<PlayerControllerB>() is { } target)
        {
            if (target == player || target.isPlayerDead ||
                !target.isPlayerControlled ||
                target.inAnimationWithEnemy != null)
                return false;
            // Damage only lands where the game allows player death; the push
            // lands either way.
            bool killable = target.AllowPlayerDeath();
            if (killable)
                target.DamagePlayerFromOtherClientServerRpc(Damage, dir,
                    (int)player.playerClientId);
            CombatKnockback.Push(target.NetworkObject, dir);
            Plugin.Log.LogDebug($"Punch hit player {target.playerUsername} (health before: {target.health}, damage: {(killable ? Damage : 0)})");
            // An unkillable player is reported with the enemy surface code, so it sounds and
            // replays like an enemy hit.
            OnHit(player, state, killable ? SurfacePlayer : SurfaceEnemy, point);
            return true;
        }
        // Anything else hittable: an impact sound, no damage or knockback.
        OnHit(player, state, SurfaceNone, point);
        return true;
    }

    /// <summary>
    /// The puncher gets recoil and sound here, and the other clients replay both from the hit
    /// message.
    /// </summary>
    private static void OnHit(PlayerControllerB player, CombatState state, int surface, Vector3 point)
    {
        state.StartRecoil();
        CombatSound.PlayHit(player, surface);
        CombatNet.SendHit(player, surface);
        // Nearby enemies hear the hit.
        if (RoundManager.Instance != null)
            RoundManager.Instance.PlayAudibleNoise(point, 10f, 0.6f, 0,
                player.isInHangarShipRoom && StartOfRound.Instance.hangarDoorsClosed, 0);
    }

    /// <summary>
    /// Returns the index of the first footstep surface whose tag matches the collider. An unknown
    /// tag gives SurfaceNone.
    /// </summary>
    private static int SurfaceIndex(Collider col)
    {
        FootstepSurface[] surfaces = StartOfRound.Instance.footstepSurfaces;
        for (int i = 0; i < surfaces.Length; i++)
            if (surfaces[i].surfaceTag == col.gameObject.tag)
                return i;
        return SurfaceNone;
    }
}
