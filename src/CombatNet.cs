/*
 * Carries four named messages over Netcode's custom messaging: stance, punch and hit each carry a
 * player id plus one int, and knockback carries an object id plus a push vector. EnsureRegistered
 * has to run on the live manager before anything is sent, because Send and SendKnockback drop
 * every message while no handlers are registered. A host sends its own messages straight to every
 * client. A client sends its messages to the server, which applies them and relays them to the
 * other clients. Knockbacks go instead to whichever client owns the hit object, passing through
 * the server when a client sends them.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace CombatMode;

// Shares one player's stance, punches and hits with the other clients. The
// server relays each message to the rest of the lobby, because clients
// cannot message each other.
internal static class CombatNet
{
    /// <summary>
    /// Handlers are looked up by these names, so every peer must use the same strings.
    /// </summary>
    private const string StanceMsg = "Alrora.CombatMode.Stance";
    private const string PunchMsg = "Alrora.CombatMode.Punch";
    private const string HitMsg = "Alrora.CombatMode.Hit";
    private const string KnockbackMsg = "Alrora.CombatMode.Knockback";

    // The messaging manager the handlers are registered on; registration is
    // redone whenever the live one changes.
    private static CustomMessagingManager registeredOn;

    public static void EnsureRegistered()
    {
        NetworkManager net = NetworkManager.Singleton;
        // A manager that is not listening counts as none, so leaving a session clears registeredOn
        // and sends stop until a later call registers on the new manager.
        CustomMessagingManager mgr = net != null && net.IsListening ? net.CustomMessagingManager : null;
        if (mgr == registeredOn)
            return;
        registeredOn = mgr;
        if (mgr == null)
            return;
        // Stance, punch and hit share one handler, told apart by the name each lambda captures.
        mgr.RegisterNamedMessageHandler(StanceMsg, (sender, reader) => Receive(StanceMsg, sender, reader));
        mgr.RegisterNamedMessageHandler(PunchMsg, (sender, reader) => Receive(PunchMsg, sender, reader));
        mgr.RegisterNamedMessageHandler(HitMsg, (sender, reader) => Receive(HitMsg, sender, reader));
        mgr.RegisterNamedMessageHandler(KnockbackMsg, ReceiveKnockback);
    }

    public static void SendStance(PlayerControllerB player, bool active) =>
        Send(StanceMsg, player.playerClientId, active ? 1 : 0);

    public static void SendPunch(PlayerControllerB player) =>
        Send(PunchMsg, player.playerClientId, 0);

    public static void SendHit(PlayerControllerB player, int surface) =>
        Send(HitMsg, player.playerClientId, surface);

    private static void Receive(string msg, ulong sender, FastBufferReader reader)
    {
        // Reads in the order Send wrote them: the 8-byte player id, then the 4-byte value.
        reader.ReadValueSafe(out ulong playerId);
        reader.ReadValueSafe(out int value);
        PlayerControllerB player = FindPlayer(playerId);
        // Messages about an unknown player or about this client's own player are dropped here and,
        // since this returns first, never relayed.
        if (player == null || player == GameNetworkManager.Instance.localPlayerController)
            return;
        CombatState state = CombatState.Get(player);
        switch (msg)
        {
            case StanceMsg:
                state.Active = value != 0;
                break;
            case PunchMsg:
                state.StartPunch();
                // A remote player's swing is marked as checked here, as TryHit does for a local
                // swing.
                state.HitChecked = true;
                CombatSound.PlayPunch(player);
                break;
            case HitMsg:
                state.StartRecoil();
                CombatSound.PlayHit(player, value);
                break;
        }
        NetworkManager net = NetworkManager.Singleton;
        // The server skips the sender and itself, so each other client gets the message once.
        if (net.IsServer)
            foreach (ulong id in net.ConnectedClientsIds)
                if (id != sender && id != NetworkManager.ServerClientId)
                    Send(msg, playerId, value, id);
    }

    private static void Send(string msg, ulong playerId, int value, ulong target = NetworkManager.ServerClientId)
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net == null || !net.IsListening || registeredOn == null)
            return;
        // On the host the default target would be itself, so the message fans out to every other
        // client instead.
        if (net.IsServer && target == NetworkManager.ServerClientId)
        {
            foreach (ulong id in net.ConnectedClientsIds)
                if (id != NetworkManager.ServerClientId)
                    Send(msg, playerId, value, id);
            return;
        }
        using FastBufferWriter writer = new(12, Unity.Collections.Allocator.Temp);
        // 8 bytes of ulong plus 4 bytes of int fill the 12-byte buffer exactly.
        writer.WriteValueSafe(in playerId);
        writer.WriteValueSafe(in value);
        net.CustomMessagingManager.SendNamedMessage(msg, target, writer,
            NetworkDelivery.Reliable);
    }

    // A knockback runs on whichever client owns the hit object: applied
    // directly when this client is the owner, otherwise sent to the owner
    // by the server, or to the server by a client for relaying.
    public static void SendKnockback(NetworkObject target, Vector3 push)
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net == null || !net.IsListening)
            return;
        ulong owner = target.OwnerClientId;
        // Example: a client punches an enemy the host owns, so the push goes to the server, and
        // ReceiveKnockback there finds the host is the owner and applies it.
        if (owner == net.LocalClientId)
            CombatKnockback.ApplyIfOwner(target, push);
        else if (registeredOn != null)
            SendKnockbackTo(net.IsServer ? owner : NetworkManager.ServerClientId,
                target.NetworkObjectId, push);
    }

    // Carries an object id and a push vector instead of a player id and a value.
    private static void ReceiveKnockback(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out ulong objectId);
        reader.ReadValueSafe(out Vector3 push);
        NetworkManager net = NetworkManager.Singleton;
        // An object id this client has not spawned is ignored.
        if (!net.SpawnManager.SpawnedObjects.TryGetValue(objectId, out NetworkObject target))
            return;
        if (target.OwnerClientId == net.LocalClientId)
            CombatKnockback.ApplyIfOwner(target, push);
        else if (net.IsServer)
            SendKnockbackTo(target.OwnerClientId, objectId, push);
    }

    private static void SendKnockbackTo(ulong client, ulong objectId, Vector3 push)
    {
        using FastBufferWriter writer = new(20, Unity.Collections.Allocator.Temp);
        // An 8-byte id plus a 12-byte Vector3 fill the 20-byte buffer.
        writer.WriteValueSafe(in objectId);
        writer.WriteValueSafe(in push);
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
            KnockbackMsg, client, writer, NetworkDelivery.Reliable);
    }

    private static PlayerControllerB FindPlayer(ulong playerId)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null)
            return null;
        // Only controlled player slots count, and the first one whose client id matches is
        // returned.
        foreach (PlayerControllerB p in round.allPlayerScripts)
            if (p != null && p.isPlayerControlled && p.playerClientId == playerId)
                return p;
        return null;
    }
}
