/*
 * Punches from the local host player and checks what each kind of target gets: an enemy, level
 * geometry, a hittable object or another player. Each test starts a fresh round through Host and
 * punches. It then reads the enemy's HP, the log, the played one-shots, the recorded noises and
 * the outbox.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace CombatMode.Tests;

public class HitTests
{
    /// <summary>
    /// After a click alone, the item audio object holds two sources (see PluginTests), so index 2
    /// exists only once a hit sound has played.
    /// </summary>
    private static AudioSource HitSource(Round round) => round.Local.itemAudio.gameObject.GetComponents<AudioSource>()[2];

    private static int HitValue(Round round)
    {
        // Single fails the test unless the outbox holds exactly one Hit message. The payload is
        // read in the order it was written: a ulong, which is skipped, then the int surface code.
        var reader = new Unity.Netcode.FastBufferReader(round.Net.CustomMessagingManager.Outbox.Single(m => m.name == "Alrora.CombatMode.Hit").bytes);
        reader.ReadValueSafe(out ulong _);
        reader.ReadValueSafe(out int surface);
        return surface;
    }

    [Fact]
    public void A_punch_hits_the_enemy_in_front_with_recoil_sound_message_and_noise()
    {
        Round round = Host.NewRound();
        Host.Punch();
        Assert.Equal(2, round.Enemy.enemyHP);
        Assert.Equal(1, Host.Count("Punch hit enemy Beetle: HP 3 -> 2"));
        Assert.Equal(("HitPlayer", 1f), HitSource(round).oneShots.Select(s => (s.clip.name, s.volume)).Single());
        Assert.Equal("HitPlayer", Assert.Single(WalkieTalkie.transmitted).clip.name);
        Assert.Equal(CombatHit.SurfaceEnemy, HitValue(round));
        var noise = Assert.Single(RoundManager.Instance.noises);
        Assert.Equal((new Vector3(0f, 1.6f, 0.5f), 10f, 0.6f, false), (noise.position, noise.range, noise.loudness, noise.insideClosedShip));

        // No new punch until the recoil has ended, 1.1 s after the hit.
        round.Enemy.transform.position = new Vector3(0f, 0f, 0.8f); // back from its knockback
        // At 60 frames a second (PluginTests counts 5 frames as 0.083 s), the hit lands on the
        // fifth of Punch's six frames. This click therefore comes 2 frames after the hit, and the
        // 60 frames end at 62 frames, 1.03 s, which is still inside the recoil.
        Host.Click();
        Host.Frames(60);
        Assert.Equal(2, round.Enemy.enemyHP);
        // Ten more frames make 72 frames, 1.2 s, which is past the recoil, so this click's punch
        // lands.
        Host.Frames(10);
        Host.Click();
        Host.Frames(6);
        Assert.Equal(1, round.Enemy.enemyHP);
    }

    [Fact]
    public void Level_geometry_in_between_shields_the_enemy_and_gives_the_surface_hit()
    {
        Round round = Host.NewRound();
        round.Scenery("Wall", 8, "Wood", new Vector3(0f, 1.5f, 0.35f), new Vector3(2f, 3f, 0.1f));
        Host.Punch();
        Assert.Equal(3, round.Enemy.enemyHP);
        Assert.Equal(1, Host.Count("Punch hit scenery: Wall"));
        Assert.Equal(new[] { ("HitPlayer", 1f), ("HitWood", 0.6f) }, HitSource(round).oneShots.Select(s => (s.clip.name, s.volume)));
        // The wood wall gives surface code 1 in the Hit message, where an enemy gives
        // CombatHit.SurfaceEnemy.
        Assert.Equal(1, HitValue(round));
    }

    private class Crate : MonoBehaviour, IHittable
    {
        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID) => true;
    }

    [Fact]
    public void Targets_that_are_passed_over_or_only_give_the_hit_feedback()
    {
        // Each case is a setup, the enemy HP expected after it (3 untouched, 2 hit) and whether
        // the punch gives recoil and a noise. An enemy inside the closed ship is passed over until
        // the player is inside too. The crate at z 0.9 catches the punch while the enemy waits at
        // z 5.
        var cases = new (Action<Round> setup, int hp, bool feedback)[]
        {
            (r => r.Enemy.transform.position = new Vector3(0f, 0f, 1.6f), 3, false), // out of reach
            (r => r.Enemy.isEnemyDead = true, 3, false),
            (r => (StartOfRound.Instance.hangarDoorsClosed, r.Enemy.isInsidePlayerShip) = (true, true), 3, false),
            (r => (StartOfRound.Instance.hangarDoorsClosed, r.Enemy.isInsidePlayerShip, r.Local.isInHangarShipRoom) = (true, true, true), 2, true),
            (r => r.Enemy.enemyType.canDie = false, 3, true),
            (r =>
            {
                r.Enemy.transform.position = new Vector3(0f, 0f, 5f);
                var crate = new GameObject("Crate") { layer = 6 };
                crate.transform.position = new Vector3(0f, 1.5f, 0.9f);
                crate.AddComponent<Collider>();
                crate.AddComponent<Crate>();
            }, 3, true),
        };
        foreach (var (setup, hp, feedback) in cases)
        {
            Round round = Host.NewRound();
            setup(round);
            Vector3 enemyAt = round.Enemy.transform.position;
            Host.Punch();
            Host.Frames(10);
            Assert.Equal(hp, round.Enemy.enemyHP);
            Assert.Equal(feedback, CombatState.Get(round.Local).InRecoil);
            Assert.Equal(feedback ? 1 : 0, RoundManager.Instance.noises.Count);
            // Knockback only where the HP dropped.
            Assert.Equal(hp == 2, Vector3.Distance(round.Enemy.transform.position, enemyAt) > 1f);
        }
    }

    [Fact]
    public void A_player_loses_health_only_where_the_round_allows_death_and_is_pushed_either_way()
    {
        foreach (bool allowed in new[] { true, false })
        {
            Round round = Host.NewRound();
            StartOfRound.Instance.allowPlayerDeath = allowed;
            // AngleAxis(-90, up) turns forward (0, 0, 1) to (-1, 0, 0).
            round.Local.transform.rotation = Quaternion.AngleAxis(-90f, Vector3.up); // toward the other player
            Host.Punch();
            Assert.Equal(100, round.Other.health); // the server call is carried out on the next frame
            Host.Frames(1);
            // With death disallowed, the hit deals 0 damage rather than being skipped: the log
            // line and the knockback message to client 1 still appear.
            Assert.Equal(allowed ? 99 : 100, round.Other.health);
            Assert.Equal(1, Host.Count($"Punch hit player Player #1 (health before: 100, damage: {(allowed ? 1 : 0)})"));
            Assert.Contains(round.Net.CustomMessagingManager.Outbox, m => m.name == "Alrora.CombatMode.Knockback" && m.target == 1);
        }
    }
}
