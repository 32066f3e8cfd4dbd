// Stand-in for the game itself (GameNetcodeStuff and its global classes): the player, enemies, the round's
// singletons and items. Plain: fields the plug-in reads, and the game's own handling of a hit, of damage from
// another player and of a jump's fall.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IHittable
    {
        private const float Gravity = 38f;

        public Camera gameplayCamera;
        public CharacterController thisController;
        public Transform thisPlayerBody;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelArms;
        public Animator playerBodyAnimator;
        public AudioSource itemAudio;
        public QuickMenuManager quickMenuManager = new();
        public GrabbableObject currentlyHeldObjectServer;
        public EnemyAI inAnimationWithEnemy;
        public ulong playerClientId;
        public string playerUsername;
        public int health = 100;
        public bool isPlayerControlled = true, isPlayerDead, inTerminalMenu, isTypingChat, inSpecialInteractAnimation,
            isClimbingLadder, inSpecialMenu, performingEmote, isInHangarShipRoom, isFallingFromJump;
        public float fallValue, fallValueUncapped;
        public bool updatePositionForNewlyJoinedClient;

        private void Update()
        {
            // The owner moves its player: a jump's fall value lifts it and gravity brings it back down.
            if (NetworkObject.IsOwner && (fallValue > 0f || !thisController.isGrounded))
            {
                fallValue -= Gravity * Time.deltaTime;
                thisController.Move(Vector3.up * (fallValue * Time.deltaTime));
            }
        }

        private void LateUpdate()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber)
        {
            health = Math.Max(0, health - damageNumber);
            isPlayerDead |= health == 0;
        }

        // Carried out as a network call is: on the next frame.
        public void DamagePlayerFromOtherClientServerRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit) =>
            Engine.nextFrame.Add(() => DamagePlayer(damageAmount));

        public bool AllowPlayerDeath() => StartOfRound.Instance.allowPlayerDeath;

        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
        {
            DamagePlayerFromOtherClientServerRpc(force, hitDirection, (int)playerWhoHit.playerClientId);
            return true;
        }
    }
}

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID);
}

public class QuickMenuManager
{
    public bool isMenuOpen;
}

public class GrabbableObject : NetworkBehaviour
{
}

public class Shovel : GrabbableObject
{
    public AudioClip swing;
}

public class Item
{
    public GameObject spawnPrefab;
}

public class AllItemsList
{
    public List<Item> itemsList = new();
}

public class FootstepSurface
{
    public string surfaceTag;
    public AudioClip hitSurfaceSFX;
}

public class EnemyType
{
    public string enemyName;
    public bool canDie = true;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead, isInsidePlayerShip;
    public NavMeshAgent agent;
}

public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;

    // Hands the hit to the enemy: one that can die loses the force in HP and dies at 0.
    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        if (mainScript.enemyType.canDie && !mainScript.isEnemyDead)
        {
            mainScript.enemyHP -= force;
            mainScript.isEnemyDead = mainScript.enemyHP <= 0;
        }
        return true;
    }
}

public class StartOfRound
{
    public static StartOfRound Instance;

    public PlayerControllerB[] allPlayerScripts;
    public bool hangarDoorsClosed;
    // What AllowPlayerDeath answers in this round.
    public bool allowPlayerDeath = true;
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);
    public FootstepSurface[] footstepSurfaces;
    public AudioClip hitPlayerSFX;
    public AllItemsList allItemsList;
}

public class RoundManager
{
    public static RoundManager Instance;

    // The noises heard, for the host to see.
    public readonly List<(Vector3 position, float range, float loudness, int timesPlayed, bool insideClosedShip, int noiseID)> noises = new();

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange, float noiseLoudness, int timesPlayedInSameSpot,
        bool noiseIsInsideClosedShip, int noiseID) =>
        noises.Add((noisePosition, noiseRange, noiseLoudness, timesPlayedInSameSpot, noiseIsInsideClosedShip, noiseID));
}

public class GameNetworkManager
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;
}

public class WalkieTalkie : GrabbableObject
{
    // What went out over the walkie-talkies, for the host to see.
    public static readonly List<(AudioSource source, AudioClip clip, float volume)> transmitted = new();

    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol) => transmitted.Add((audioSource, clip, vol));
}
