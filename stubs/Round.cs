// The host's part of the game stand-in: starts a round as the game does, in a new scene, on a network where this
// machine is the host (client 0) or client 1. It holds the round's singletons, the local player at the origin
// facing +z, the other player a metre to its left, an enemy a step in front of the local player, and the floor.
// Players are laid out as the game's: root on layer 3 (Players) with its controller's collider, a camera at eye
// height, a body model and first-person arms whose named bones stand in a rest pose that the animator keeps.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class Round
{
    public readonly NetworkManager Net;
    public readonly PlayerControllerB Local, Other;
    public readonly EnemyAI Enemy;

    public Round(bool asHost = true)
    {
        Engine.NewScene();
        WalkieTalkie.transmitted.Clear();
        ulong localId = asHost ? NetworkManager.ServerClientId : 1UL;
        Net = NetworkManager.Singleton = new NetworkManager
        {
            IsListening = true,
            IsServer = asHost,
            LocalClientId = localId,
            ConnectedClientsIds = { 0, 1 },
        };
        Shovel shovel = new GameObject("Shovel").AddComponent<Shovel>();
        shovel.swing = new AudioClip { name = "ShovelSwing" };
        StartOfRound.Instance = new StartOfRound
        {
            footstepSurfaces = new[] { Surface("Concrete"), Surface("Wood") },
            hitPlayerSFX = new AudioClip { name = "HitPlayer" },
            allItemsList = new AllItemsList { itemsList = { new Item { spawnPrefab = shovel.gameObject } } },
        };
        Local = SpawnPlayer(localId, Vector3.zero);
        Other = SpawnPlayer(1UL - localId, new Vector3(-1f, 0f, 0f));
        StartOfRound.Instance.allPlayerScripts = new[] { Local, Other }.OrderBy(p => p.playerClientId).ToArray();
        GameNetworkManager.Instance = new GameNetworkManager { localPlayerController = Local };
        RoundManager.Instance = new RoundManager();
        Enemy = SpawnEnemy(new Vector3(0f, 0f, 0.8f));
        Scenery("Floor", 8, "Concrete", new Vector3(0f, -0.5f, 0f), new Vector3(50f, 1f, 50f));
    }

    // A piece of level geometry, e.g. on layer 8 (Room) or 11 (Colliders), tagged with its footstep surface.
    public Collider Scenery(string name, int layer, string tag, Vector3 position, Vector3 size)
    {
        var go = new GameObject(name) { layer = layer, tag = tag };
        go.transform.position = position;
        return Box(go, Vector3.zero, size);
    }

    // A message as a peer's plug-in writes it: a player id and a value, or an object id and a push.
    public static byte[] Message(ulong id, int value = 0, Vector3 push = default)
    {
        using var writer = new FastBufferWriter(20, Allocator.Temp);
        writer.WriteValueSafe(in id);
        if (push == Vector3.zero)
            writer.WriteValueSafe(in value);
        else
            writer.WriteValueSafe(in push);
        return writer.ToArray();
    }

    private static FootstepSurface Surface(string tag) =>
        new() { surfaceTag = tag, hitSurfaceSFX = new AudioClip { name = $"Hit{tag}" } };

    private static Collider Box(GameObject go, Vector3 center, Vector3 size)
    {
        Collider box = go.AddComponent<Collider>();
        box.center = center;
        box.size = size;
        return box;
    }

    private void Own(GameObject go, ulong objectId, ulong owner)
    {
        NetworkObject net = go.AddComponent<NetworkObject>();
        net.NetworkObjectId = objectId;
        net.OwnerClientId = owner;
        Net.SpawnManager.SpawnedObjects[objectId] = net;
    }

    private EnemyAI SpawnEnemy(Vector3 position)
    {
        var root = new GameObject("Beetle");
        EnemyAI enemy = root.AddComponent<EnemyAI>();
        enemy.enemyType = new EnemyType { enemyName = "Beetle" };
        enemy.agent = root.AddComponent<NavMeshAgent>();
        Own(root, 200, NetworkManager.ServerClientId);
        GameObject collision = Child(root.transform, "Collision", Vector3.zero).gameObject;
        collision.layer = 19; // Enemies
        Box(collision, new Vector3(0f, 1f, 0f), new Vector3(0.6f, 2f, 0.6f)).isTrigger = true;
        collision.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
        root.transform.position = position;
        return enemy;
    }

    private PlayerControllerB SpawnPlayer(ulong clientId, Vector3 position)
    {
        var root = new GameObject($"Player{clientId}") { layer = 3 };
        PlayerControllerB player = root.AddComponent<PlayerControllerB>();
        player.playerClientId = clientId;
        player.playerUsername = $"Player #{clientId}";
        Own(root, 100 + clientId, clientId);
        player.thisController = root.AddComponent<CharacterController>();
        player.thisController.center = new Vector3(0f, 1f, 0f);
        player.thisController.size = new Vector3(0.6f, 2f, 0.6f);
        player.thisController.isGrounded = true;
        player.itemAudio = Child(root.transform, "ItemAudio", new Vector3(0f, 1f, 0f)).gameObject.AddComponent<AudioSource>();
        Transform camera = Child(root.transform, "PlayerCamera", new Vector3(0f, 1.6f, 0f));
        player.gameplayCamera = camera.gameObject.AddComponent<Camera>();
        player.thisPlayerBody = Child(root.transform, "ScavengerModel", Vector3.zero);
        player.playerBodyAnimator = player.thisPlayerBody.gameObject.AddComponent<Animator>();
        player.playerBodyAnimator.layers = new[] { "Base Layer", "UpperBodyEmotes" };
        player.playerBodyAnimator.weights = new[] { 1f, 0f };

        var body = new List<Transform>();
        var arms = new List<Transform>();
        Transform hips = Bone(body, player.thisPlayerBody, "spine", new Vector3(0f, 1f, 0f));
        Transform chest = Bone(body, Bone(body, hips, "spine.001", new Vector3(0f, 0.2f, 0f)), "spine.002", new Vector3(0f, 0.2f, 0f));
        foreach ((string side, float x) in new[] { ("L", -1f), ("R", 1f) })
        {
            Transform thigh = Bone(body, hips, $"thigh.{side}", new Vector3(0.1f * x, -0.05f, 0f));
            Bone(body, Bone(body, thigh, $"shin.{side}", new Vector3(0f, -0.45f, 0f)), $"foot.{side}", new Vector3(0f, -0.45f, 0f));
            Arm(body, chest, side, x, new Vector3(0.2f * x, 0.15f, 0f));
            Arm(arms, camera, side, x, new Vector3(0.2f * x, -0.3f, 0.05f));
        }
        player.thisPlayerModel = Skin(player.thisPlayerBody, "LOD1", body);
        player.thisPlayerModelArms = Skin(camera, "ScavengerModelArms", arms);
        player.playerBodyAnimator.restPose = body.Concat(arms).Select(b => (b, b.localPosition, b.localRotation)).ToArray();
        root.transform.position = position;
        return player;
    }

    // Upper arm, forearm and hand hang straight down from the shoulder, the five fingers of two bones below the hand.
    private static void Arm(List<Transform> bones, Transform parent, string side, float x, Vector3 shoulder)
    {
        Transform upper = Bone(bones, parent, $"arm.{side}_upper", shoulder);
        Transform hand = Bone(bones, Bone(bones, upper, $"arm.{side}_lower", new Vector3(0f, -0.28f, 0f)), $"hand.{side}", new Vector3(0f, -0.26f, 0f));
        for (int n = 1; n <= 5; n++)
            Bone(bones, Bone(bones, hand, $"finger{n}.{side}", new Vector3(x * 0.02f * (n - 3), -0.08f, 0f)), $"finger{n}.{side}.001", new Vector3(0f, -0.03f, 0f));
    }

    // The bind poses are taken from the rest pose, with the player still at the origin.
    private static SkinnedMeshRenderer Skin(Transform parent, string name, List<Transform> bones)
    {
        SkinnedMeshRenderer skin = Child(parent, name, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        skin.bones = bones.ToArray();
        skin.sharedMesh = new Mesh { bindposes = bones.Select(b => Matrix4x4.Rigid(b.position, b.rotation).inverse).ToArray() };
        return skin;
    }

    private static Transform Bone(List<Transform> bones, Transform parent, string name, Vector3 localPosition)
    {
        Transform bone = Child(parent, name, localPosition);
        bones.Add(bone);
        return bone;
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        Transform child = new GameObject(name).transform;
        child.parent = parent;
        child.localPosition = localPosition;
        return child;
    }
}
