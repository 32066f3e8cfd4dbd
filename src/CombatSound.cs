/*
 * Plays punch swing and hit sounds through per-player AudioSources that copy the player's item
 * audio settings. PlayPunch plays a shovel swing clip, found once by scanning the round's item
 * list and then kept in a static field. PlayHit plays the round's player-hit clip and, for an
 * in-range surface index, that surface's hit clip, sending both to walkie talkies. Swing and hit
 * sounds use separate tables, so a player gets up to two added sources, each created on first use.
 */
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace CombatMode
{
    /// <summary>
    /// Punch sounds, borrowed from vanilla sounds.
    /// </summary>
    internal static class CombatSound
    {
        // One cloned source per player keeps concurrent punches from clipping each other.
        private static readonly ConditionalWeakTable<PlayerControllerB, AudioSource> swingSources = new();
        private static readonly ConditionalWeakTable<PlayerControllerB, AudioSource> hitSources = new();
        private static AudioClip swing;
        private static bool warned;

        public static void PlayPunch(PlayerControllerB player)
        {
            AudioClip clip = GetSwing();
            if (clip == null) return;

            // If CreateSource returns null, the table stores that null for this player, so later
            // calls return here without trying again.
            AudioSource source = swingSources.GetValue(player, CreateSource);
            if (source == null) return;

            source.pitch = Random.Range(1.15f, 1.3f);
            source.PlayOneShot(clip, 0.9f);
        }

        public static void PlayHit(PlayerControllerB player, int surface)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return;

            // A surface of -3 plays nothing at all; other negative values still play the flesh
            // sound and only skip the surface clip below.
            if (surface == -3) return;

            AudioSource source = hitSources.GetValue(player, CreateSource);
            if (source == null) return;

            source.pitch = Random.Range(0.95f, 1.1f);

            if (round.hitPlayerSFX != null)
            {
                source.PlayOneShot(round.hitPlayerSFX, 1f);

                // Walkie talkies transmit the flesh sound.
                WalkieTalkie.TransmitOneShotAudio(source, round.hitPlayerSFX, 1f);
            }

            // For example, surface 2 with five footstep surfaces plays footstepSurfaces[2] at
            // volume 0.6 on top of the flesh sound.
            if (surface >= 0 && surface < round.footstepSurfaces.Length)
            {
                AudioClip surfaceSfx = round.footstepSurfaces[surface].hitSurfaceSFX;
                if (surfaceSfx != null)
                {
                    source.PlayOneShot(surfaceSfx, 0.6f);
                    WalkieTalkie.TransmitOneShotAudio(source, surfaceSfx, 0.6f);
                }
            }
        }

        private static AudioSource CreateSource(PlayerControllerB player)
        {
            // The new source is added to the template's GameObject, so it sits where the player's
            // item audio sits.
            AudioSource template = player.itemAudio;
            if (template == null) return null;

            // Copy spatial/distance settings so punches sound local, not global.
            AudioSource source = template.gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.outputAudioMixerGroup = template.outputAudioMixerGroup;
            source.spatialBlend = template.spatialBlend;
            source.rolloffMode = template.rolloffMode;
            source.minDistance = template.minDistance;
            source.maxDistance = template.maxDistance;
            // Doppler is turned off here rather than copied from the template.
            source.dopplerLevel = 0f;
            if (template.rolloffMode == AudioRolloffMode.Custom)
                source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, template.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            return source;
        }

        private static AudioClip GetSwing()
        {
            // Only a found clip is kept, so until a shovel prefab with a swing clip turns up,
            // every punch scans the item list again.
            if (swing != null) return swing;

            StartOfRound round = StartOfRound.Instance;
            if (round != null && round.allItemsList != null)
            {
                foreach (Item item in round.allItemsList.itemsList)
                {
                    Shovel shovel = item != null && item.spawnPrefab != null ? item.spawnPrefab.GetComponent<Shovel>() : null;
                    if (shovel != null && shovel.swing != null)
                        return swing = shovel.swing;
                }
            }

            // The warning is logged once for the whole session, not once per player or per punch.
            if (!warned)
            {
                warned = true;
                Plugin.Log.LogWarning("Shovel swing sound not found; punches will be silent.");
            }
            return null;
        }
    }
}
