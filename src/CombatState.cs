using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace CombatMode
{
    /// <summary>
    /// Per-player combat state: stance weight and the punch/recoil timing.
    ///
    /// Stored in a ConditionalWeakTable so it rides along with the player object
    /// and is released with it.
    /// </summary>
    internal class CombatState
    {
        /// <summary> Timing of the punch + recoil, in seconds. </summary>
        public const float PunchOut = 0.09f;
        /// <summary>
        /// A whole punch lasts 0.09 + 0.06 + 0.22 = 0.37 s; the hit check happens once PunchOut has
        /// elapsed.
        /// </summary>
        public const float PunchHold = 0.06f;
        public const float PunchBack = 0.22f;
        public const float RecoilRetract = 0.12f;
        public const float RecoilDuration = 1.1f;

        /// <summary> True while the player is in the stance. </summary>
        public bool Active;
        /// <summary> Blend weight: the stance fades in/out instead of snapping. </summary>
        public float Weight;
        /// <summary> True once this punch's hit check has run: so one punch is one attempt. </summary>
        public bool HitChecked = true;
        /// <summary> Time.time when the current punch was triggered. </summary>
        private float punchStart = -10f;
        private float hitTime = -10f;

        private static readonly ConditionalWeakTable<PlayerControllerB, CombatState> states = new();

        public static CombatState Get(PlayerControllerB player)
            => states.GetOrCreateValue(player);

        /// <summary> Called when a punch starts. </summary>
        public void StartPunch()
        {
            punchStart = Time.time;
            // Clearing hitTime ends any earlier recoil, so the new punch animates from the start.
            hitTime = -10f;
            HitChecked = false;
        }

        /// <summary> Called when a punch connects: triggers the recoil phase. </summary>
        public void StartRecoil()
        {
            hitTime = Time.time;
            HitChecked = true;
        }

        private float PunchTime => Time.time - punchStart; // time since the punch was thrown
        /// <summary> Time since the punch registered a hit. </summary>
        public float RecoilTime => Time.time - hitTime;
        /// <summary> True from a confirmed hit until the arm has returned to guard. </summary>
        public bool InRecoil => RecoilTime < RecoilDuration;
        /// <summary> True while a punch or its recoil is still playing. </summary>
        public bool Busy => InRecoil || PunchTime < (PunchOut + PunchHold + PunchBack);

        /// <summary> True once enough of the punch has played to count as a hit. </summary>
        public bool ReadyToCheckHit => !HitChecked && PunchTime >= PunchOut;

        /// <summary> How far the right arm is from its guard position, 0..1, as its animation phases (out -> hold -> back). </summary>
        public float PunchAmount
        {
            get
            {
                if (InRecoil)
                {
                    // During recoil the punch extension snaps back over RecoilRetract (0.12 s)
                    // while the recoil takes over.
                    if (RecoilTime >= RecoilRetract) return 0f;
                    return Mathf.SmoothStep(1f, 0f, RecoilTime / RecoilRetract);
                }

                float t = PunchTime;
                if (t < 0f || t > PunchOut + PunchHold + PunchBack) return 0f;
                if (t < PunchOut) return Mathf.SmoothStep(0f, 1f, t / PunchOut);
                if (t < PunchOut + PunchHold) return 1f;
                return Mathf.SmoothStep(1f, 0f, (t - PunchOut - PunchHold) / PunchBack);
            }
        }

        /// <summary> 0..1 envelope of the post-hit arm recoil (pull back -> shake -> return to guard). </summary>
        public float RecoilAmount
        {
            get
            {
                if (!InRecoil) return 0f;
                float t = RecoilTime;
                // The envelope rises over 0.1 s and falls over the last 0.3 s; for example, at t =
                // 0.95 it is min(1, 0.5) = 0.5 before SmoothStep.
                float out_ = Mathf.Clamp01(t / 0.1f);                       // fast flick back
                float hold = Mathf.Clamp01((RecoilDuration - t) / 0.3f);    // ease back to guard
                return Mathf.SmoothStep(0f, 1f, Mathf.Min(out_, hold));
            }
        }

        /// <summary> Moves the blend weight toward the stance's current target. </summary>
        public void Tick()
        {
            // The weight moves 6 units per second, so a full fade in or out takes about 0.17 s;
            // Busy keeps the stance up until the punch ends.
            Weight = Mathf.MoveTowards(Weight, Active || Busy ? 1f : 0f, Time.deltaTime * 6f);
        }
    }
}
