/*
 * Feeds the custom messages in by hand, as if sent by another client, and checks how this side
 * applies and relays them. Stance, Punch and Hit change the sender's player and are relayed to the
 * other clients. A Knockback moves the local player when it names that player, and otherwise is
 * sent on to the player's owner. A client sends every message to the server alone.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace CombatMode.Tests;

public class NetTests
{
    private const string Stance = "Alrora.CombatMode.Stance", Punch = "Alrora.CombatMode.Punch", Hit = "Alrora.CombatMode.Hit";
    private const string Knockback = "Alrora.CombatMode.Knockback";

    [Fact]
    public void Messages_from_a_peer_change_its_player_and_are_passed_on_to_the_other_client_alone()
    {
        Round round = Host.NewRound();
        // Client 2 is added so the relaying can be seen: messages from client 1 must reach client
        // 2 and never go back to client 1.
        round.Net.ConnectedClientsIds.Add(2);
        CustomMessagingManager messaging = round.Net.CustomMessagingManager;
        // Stance messages naming the local player (0) or a player not in the round (7) are dropped
        // without being relayed.
        messaging.Deliver(Stance, 1, Round.Message(0, 1)); // about the local player
        messaging.Deliver(Stance, 1, Round.Message(7, 1)); // about a player not in the round
        Assert.False(CombatState.Get(round.Local).Active);
        Assert.Empty(messaging.Outbox);

        CombatState state = CombatState.Get(round.Other);
        messaging.Deliver(Stance, 1, Round.Message(1, 1));
        Assert.True(state.Active);
        messaging.Deliver(Punch, 1, Round.Message(1));
        Assert.True(state.Busy);
        Host.Frames(6);
        // After the six frames, the peer's punch has not been hit-checked here; its result arrives
        // in the Hit message below.
        Assert.False(state.ReadyToCheckHit);
        messaging.Deliver(Hit, 1, Round.Message(1, 1));
        Assert.True(state.InRecoil);
        Assert.Equal(new[] { (Stance, 2UL), (Punch, 2UL), (Hit, 2UL) }, messaging.Outbox.Select(m => (m.name, m.target)));
        // The Hit bytes are relayed unchanged, and surface code 1 plays HitWood after HitPlayer,
        // as in the wall test.
        Assert.Equal(Round.Message(1, 1), messaging.Outbox[2].bytes);
        Assert.Equal(new[] { "ShovelSwing", "HitPlayer", "HitWood" },
            round.Other.itemAudio.gameObject.GetComponents<AudioSource>().SelectMany(s => s.oneShots).Select(s => s.clip.name));
    }

    [Fact]
    public void A_knockback_for_the_local_player_moves_it_flat_along_the_push_and_hops()
    {
        Round round = Host.NewRound();
        // Player id 100 names the local player, and the hop starts at once, before any frame has
        // run.
        round.Net.CustomMessagingManager.Deliver(Knockback, 1, Round.Message(100, push: new Vector3(0f, 0f, 1.5f)));
        Assert.True(round.Local.isFallingFromJump);
        Host.Frames(10);
        Vector3 at = round.Local.transform.position;
        Assert.Equal(new Vector3(0f, 0f, 1.5f), new Vector3(at.x, 0f, at.z));
        // updatePositionForNewlyJoinedClient stays false while the player is in the air and is
        // true again after the landing 30 frames later.
        Assert.True(at.y > 0.05f && !round.Local.updatePositionForNewlyJoinedClient);
        Host.Frames(30);
        Assert.Equal(0f, round.Local.transform.position.y);
        Assert.True(!round.Local.isFallingFromJump && round.Local.updatePositionForNewlyJoinedClient);
    }

    [Fact]
    public void Knockback_goes_to_the_owner_is_off_at_distance_zero_and_a_client_sends_to_the_server_only()
    {
        Round round = Host.NewRound();
        byte[] push = Round.Message(101, push: new Vector3(1.5f, 0f, 0f));
        round.Net.CustomMessagingManager.Deliver(Knockback, 2, push);
        // On the host, a knockback from client 2 for player 101 is sent on with its bytes
        // unchanged to the owner, client 1, and the host leaves that player at (-1, 0, 0).
        var (name, target, bytes) = round.Net.CustomMessagingManager.Outbox.Single();
        Assert.Equal((Knockback, 1UL), (name, target));
        Assert.Equal(push, bytes);
        Host.Frames(10);
        Assert.Equal(new Vector3(-1f, 0f, 0f), round.Other.transform.position);

        // Plugin settings are shared by every test, so the finally block restores the default 1.5
        // even if an assertion fails.
        Plugin.KnockbackDistance.Value = 0f;
        try
        {
            round = Host.NewRound();
            round.Local.transform.rotation = Quaternion.AngleAxis(-90f, Vector3.up); // toward the other player
            Host.Punch();
            Assert.Contains(round.Net.CustomMessagingManager.Outbox, m => m.name == Hit);
            Assert.DoesNotContain(round.Net.CustomMessagingManager.Outbox, m => m.name == Knockback);
        }
        finally
        {
            Plugin.KnockbackDistance.Value = 1.5f;
        }

        round = Host.NewRound(asHost: false);
        // As a client punching an enemy owned by client 2, the HP still drops here, every message
        // goes to the server (0), and the enemy stays at (0, 0, 0.8).
        round.Enemy.NetworkObject.OwnerClientId = 2;
        Host.Punch();
        Assert.Equal(2, round.Enemy.enemyHP);
        Assert.Equal(new[] { (Stance, 0UL), (Punch, 0UL), (Knockback, 0UL), (Hit, 0UL) }, round.Net.CustomMessagingManager.Outbox.Select(m => (m.name, m.target)));
        Assert.Equal(new Vector3(0f, 0f, 0.8f), round.Enemy.transform.position);
    }
}
