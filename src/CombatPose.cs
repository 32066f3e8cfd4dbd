using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace CombatMode
{
    /// <summary>
    /// Per-player skeleton data (cached), built from the game's own SkinnedMeshRenderers
    /// at runtime. Bone transforms are stable references, so they are looked up once per player.
    ///
    /// A <see cref="Limb"/> is a named joint chain plus its current length.
    /// A <see cref="Rig"/> bundles arms and legs for one model.
    /// </summary>
    internal static class CombatPose
    {
        /// <summary>
        /// Upper, Lower and End are looked up by bone name, so any of them may be null on a model
        /// without that bone; callers check Valid before reading Length or positions.
        /// </summary>
        private class Limb
        {
            public Transform Upper;
            public Transform Lower;
            public Transform End;
            public bool Valid => Upper != null && Lower != null && End != null;
            /// <summary>
            /// Length is recomputed from live bone positions each time, so it follows the current
            /// pose and any scale rather than a cached value.
            /// </summary>
            public float Length => Vector3.Distance(Upper.position, Lower.position) + Vector3.Distance(Lower.position, End.position);

            public Transform[] Knuckles = Array.Empty<Transform>();
            public Transform[] Fingers = Array.Empty<Transform>();
            /// <summary>
            /// OpenLocal is parallel to Fingers: entry i holds the bind-pose local rotation of
            /// Fingers[i], so both arrays must always be built and replaced together.
            /// </summary>
            public Quaternion[] OpenLocal = Array.Empty<Quaternion>();
        }

        private class Rig
        {
            public Transform Hips;
            public Transform Chest;
            public Limb ArmL;
            public Limb ArmR;
            public Limb LegL;
            public Limb LegR;
            /// <summary>
            /// LastHipsBase and LastHipsSet let the hip drop be undone when the animator has not
            /// rewritten the hips since the last frame.
            /// </summary>
            public Vector3 LastHipsBase;
            public Vector3 LastHipsSet;
        }

        private class PlayerRigs
        {
            public Rig Body;
            public Rig Arms;
        }

        // Resolved once per player from their own renderers.
        private static readonly ConditionalWeakTable<PlayerControllerB, PlayerRigs> cache = new();

        public static void Apply(PlayerControllerB player)
        {
            // The state is fetched before the early exit so that a dead or uncontrolled player
            // still has its stance cleared.
            CombatState state = CombatState.Get(player);

            // Not controlled or dead -> instant exit, no blend-out.
            if (!player.isPlayerControlled || player.isPlayerDead)
            {
                state.Active = false;
                state.Weight = 0f;
                return;
            }

            // Tick runs before the weight test, so a stance that is fading out keeps posing until
            // the weight reaches zero.
            state.Tick();
            if (state.Weight <= 0f)
                return;

            // The rig is built only on the first posed frame of each player, and a null Body or
            // Arms stays cached, so the bone search and its warning happen once per player.
            PlayerRigs rigs = cache.GetValue(player, Build);

            // SmoothStep so the blend starts/ends gently.
            float weight = Mathf.SmoothStep(0f, 1f, state.Weight);

            // Both arms read this one snapshot, so body and first-person arms stay in step within
            // a frame.
            var act = new ArmAction
            {
                Punch   = state.PunchAmount,
                Recoil  = state.RecoilAmount,
                Time    = state.RecoilTime,
            };

            if (rigs.Body != null && player.thisPlayerModel != null && player.thisPlayerModel.enabled)
                PoseBody(player, rigs.Body, weight, act);

            if (rigs.Arms != null && player.thisPlayerModelArms != null
                && player.thisPlayerModelArms.enabled && player.gameplayCamera != null)
                PoseFirstPersonArms(player, rigs.Arms, weight, act);
        }

        /// <summary>
        /// Third-person pose: lower the hips while keeping each foot and toe where the animator put it,
        /// lean the chest forward and raise both arms into the guard.
        /// </summary>
        private static void PoseBody(PlayerControllerB player, Rig rig, float w, ArmAction right)
        {
            Transform body = player.thisPlayerBody;
            Vector3 forward = body.forward;
            Vector3 up = body.up;
            Vector3 rightDir = body.right;

            if (rig.Hips != null && rig.LegL.Valid && rig.LegR.Valid)
            {
                // Feet and toes are sampled before the hips move, because lowering the hips drags
                // the whole leg chain with them.
                Vector3 footL = rig.LegL.End.position;
                Vector3 footR = rig.LegR.End.position;
                Quaternion keepToeL = rig.LegL.End.rotation;
                Quaternion keepToeR = rig.LegR.End.rotation;

                // If the hips still hold the value set last frame, start again from the stored base so the drop doesn't accumulate.
                Vector3 hipsBase = rig.Hips.localPosition;
                // Exact equality means the animator did not write the hips this frame; any other
                // value is a fresh animated base to drop from.
                Vector3 root = (hipsBase == rig.LastHipsSet) ? rig.LastHipsBase : hipsBase;
                rig.Hips.localPosition = root;

                // The drop scales with leg length, so models of different size crouch by the same
                // proportion; a leg of 1.0 at full weight drops the hips by 0.09.
                float hipDrop = 0.09f * rig.LegL.Length * w;
                rig.Hips.position -= up * hipDrop;
                rig.LastHipsBase = root;
                rig.LastHipsSet = rig.Hips.localPosition;

                // Leg IK always runs at full weight, because the stance weight is already in the
                // hip drop and the feet must stay planted at any weight.
                SolveLeg(rig.LegL, footL, keepToeL, forward, w);
                SolveLeg(rig.LegR, footR, keepToeR, forward, w);
            }

            // Chest lean
            if (rig.Chest != null)
                rig.Chest.rotation = Quaternion.AngleAxis(10f * w, rightDir) * rig.Chest.rotation;

            // The left arm gets no punch or recoil of its own and only yields by the right arm's
            // recoil amount.
            ArmGuard(rig.ArmL, forward, rightDir, up, -1f, new ArmAction { Yield = right.Recoil }, w);
            ArmGuard(rig.ArmR, forward, rightDir, up, 1f, right, w);
        }

        private static void SolveLeg(Limb leg, Vector3 foot, Quaternion footRot, Vector3 forward, float w)
        {
            // The pole one unit in front of the knee bends the knee forward.
            Vector3 pole = leg.Lower.position + forward;
            TwoBoneIK(leg, foot, pole, 1f);
            // The foot rotation is restored after IK because re-aiming the shin also turns its
            // child.
            leg.End.rotation = footRot;  // Lock toe.
        }

        /// <summary>
        /// Guard stance: both arms up and in front. The right arm punches forward and recoils after a hit;
        /// the left arm yields while the right one recoils.
        /// </summary>
        private static void ArmGuard(Limb arm, Vector3 forward, Vector3 right, Vector3 up, float side, ArmAction act, float w)
        {
            if (!arm.Valid) return;

            Vector3 shoulder = arm.Upper.position;
            float reach = arm.Length;

            // Yield lowers the arm and moves it outward, away from the centreline.
            float widen = side < 0f ? 0.65f : 0.55f;
            // Offsets are fractions of arm length so the guard fits any model; side is -1 for left
            // and +1 for right, and this mirrors the sideways terms.
            Vector3 rest = shoulder + forward * (widen * reach) + up * (0.25f * reach) - right * (side * 0.08f * reach);
            rest += (-up * 0.12f * reach + right * (side * 0.08f * reach)) * act.Yield;

            Vector3 punch = shoulder + forward * (1.05f * reach) + up * (0.10f * reach) - right * (side * 0.15f * reach);

            Vector3 recoil = shoulder + forward * (0.55f * reach) + up * (0.30f * reach) - right * (side * 0.05f * reach);

            // Recoil is blended last, so once a hit lands it overrides the punch position.
            Vector3 target = Vector3.Lerp(Vector3.Lerp(rest, punch, act.Punch), recoil, act.Recoil);

            Vector2 jitter = act.ShakeOffset;
            target += right * (jitter.x * 0.05f * reach) + up * (jitter.y * 0.04f * reach);

            // The pole lies below and to the outside of the shoulder, so the elbow bends down and
            // out.
            Vector3 pole = shoulder + forward * (0.1f * reach) - up * reach + right * (side * 0.6f * reach);
            TwoBoneIK(arm, target, pole, w);
            PoseHand(arm, act, w, up);
        }

        /// <summary>
        /// Shared wrist/hand finish for any arm pose: straighten the wrist, spread the fingers, shake on
        /// recoil.
        /// </summary>
        private static void PoseHand(Limb arm, ArmAction act, float w, Vector3 up)
        {
            // The order matters: the wrist is straightened first, then laid flat and opened, and
            // the shake is added on top of the result.
            StraightenWrist(arm, w);
            LayHandFlat(arm, up, act.Recoil * w);
            OpenFingers(arm, act.Recoil * w);
            ShakeWrist(arm, act, w);
        }

        /// <summary>
        /// Turn the hand so the direction from the wrist to the knuckles lies in the plane
        /// perpendicular to <paramref name="up"/>.
        /// </summary>
        private static void LayHandFlat(Limb arm, Vector3 up, float amount)
        {
            // A hand with no knuckle bones found is left as posed.
            if (amount <= 0f || arm.Knuckles.Length == 0) return;

            Vector3 centre = Vector3.zero;
            foreach (Transform knuckle in arm.Knuckles) centre += knuckle.position;
            Vector3 toCentre = centre / arm.Knuckles.Length - arm.End.position;
            Vector3 flat = Vector3.ProjectOnPlane(toCentre, up);
            // When the knuckle direction is almost parallel to up there is no plane direction to
            // turn toward, so the hand is left as it is.
            if (flat.sqrMagnitude < 1e-8f) return;

            Quaternion turn = Quaternion.FromToRotation(toCentre, flat);
            arm.End.rotation = Quaternion.Slerp(Quaternion.identity, turn, amount) * arm.End.rotation;
        }

        /// <summary>
        /// Make the wrist the smooth extension of the forearm instead of hinging the hand off the arm.
        /// </summary>
        private static void StraightenWrist(Limb arm, float w)
        {
            // Without knuckles there is no hand direction to align with the forearm.
            if (arm.Knuckles.Length == 0) return;

            Vector3 centre = Vector3.zero;
            foreach (Transform knuckle in arm.Knuckles) centre += knuckle.position;
            centre = centre / arm.Knuckles.Length - arm.End.position;
            Vector3 forearm = arm.End.position - arm.Lower.position;

            Quaternion bend = Quaternion.FromToRotation(centre, forearm);
            arm.End.rotation = Quaternion.Slerp(Quaternion.identity, bend, w) * arm.End.rotation;
        }

        private static void OpenFingers(Limb arm, float amount)
        {
            // OpenLocal is assumed to have the same length as Fingers.
            if (amount <= 0f) return;

            for (int i = 0; i < arm.Fingers.Length; i++)
            {
                // Each finger eases toward its bind-pose rotation, which counts as open here; an
                // amount of 1 gives the bind pose exactly.
                arm.Fingers[i].localRotation = Quaternion.Slerp(arm.Fingers[i].localRotation, arm.OpenLocal[i], amount);
            }
        }

        /// <summary>
        /// Wrist shake on recoil: a rotation about the forearm axis that fades over RecoilDuration.
        /// </summary>
        private static void ShakeWrist(Limb arm, ArmAction act, float w)
        {
            if (act.Shake <= 0f) return;

            Vector3 forearm = arm.End.position - arm.Lower.position;
            // At 20 rad/s the shake oscillates about 3.2 times a second, with a peak of 45 degrees
            // at full shake and weight.
            float angle = Mathf.Sin(act.Time * 20f) * 45f * act.Shake * w;
            arm.End.rotation = Quaternion.AngleAxis(angle, forearm) * arm.End.rotation;
        }

        /// <summary>
        /// Analytic two-bone IK: move the hand to `target` and bend the elbow toward `pole`.
        ///
        /// Both bones are re-aimed relative to their current rotation, then blended by `weight`.
        /// </summary>
        private static void TwoBoneIK(Limb limb, Vector3 target, Vector3 pole, float weight)
        {
            Vector3 shoulder = limb.Upper.position;
            float upper = Vector3.Distance(shoulder, limb.Lower.position);
            float lower = Vector3.Distance(limb.Lower.position, limb.End.position);
            // A degenerate bone length would divide by zero in the law of cosines below.
            if (upper < 0.0001f || lower < 0.0001f) return;

            Vector3 axis = target - shoulder;
            float dist = axis.magnitude;
            if (dist < 0.0001f) return;
            Vector3 dir = axis / dist;

            // The clamp keeps the target reachable and stops the elbow at slightly short of
            // straight or folded, which keeps along inside its valid range; dir still points at
            // the real target.
            dist = Mathf.Clamp(dist, Mathf.Abs(upper - lower) + 0.001f, upper + lower - 0.001f);

            Vector3 bendDir = Vector3.ProjectOnPlane(pole - shoulder, dir);
            // When the pole lies on the shoulder-to-target line, the current elbow offset is used
            // as the bend plane instead.
            if (bendDir.sqrMagnitude < 1e-8f) bendDir = Vector3.ProjectOnPlane(limb.Lower.position - shoulder, dir);
            if (bendDir.sqrMagnitude < 1e-8f) return;
            bendDir.Normalize();

            // This is the law of cosines for the shoulder angle: along is cos, across is sin, and
            // the clamp guards against rounding just outside -1..1.
            float along = Mathf.Clamp((upper * upper + dist * dist - lower * lower) / (2f * upper * dist), -1f, 1f);
            float across = Mathf.Sqrt(1f - along * along);
            Vector3 elbow = shoulder + dir * (along * upper) + bendDir * (across * upper);
            Vector3 solvedHand = shoulder + dir * dist;

            // Each bone is turned from its current direction to the solved one,
            // keeping its twist. The original rotations are kept for the blend.
            Quaternion upperRot = limb.Upper.rotation;
            Quaternion lowerRot = limb.Lower.rotation;
            // The rotation is a minimal turn from the current bone direction, so the bone keeps
            // its existing twist.
            limb.Upper.rotation = Quaternion.FromToRotation(limb.Lower.position - shoulder, elbow - shoulder) * upperRot;
            // The forearm pivot is read after the upper bone moves, because the elbow has moved
            // with it.
            Vector3 lowerPivot = limb.Lower.position;
            limb.Lower.rotation = Quaternion.FromToRotation(limb.End.position - lowerPivot, solvedHand - lowerPivot) * limb.Lower.rotation;

            // At full weight the blend is skipped; otherwise each bone slerps from its pre-IK
            // rotation.
            if (weight < 1f)
            {
                Quaternion setUpper = limb.Upper.rotation;
                Quaternion setLower = limb.Lower.rotation;
                limb.Upper.rotation = Quaternion.Slerp(upperRot, setUpper, weight);
                limb.Lower.rotation = Quaternion.Slerp(lowerRot, setLower, weight);
            }
        }

        private static PlayerRigs Build(PlayerControllerB player)
        {
            var rigs = new PlayerRigs
            {
                Body = BuildRig(player.thisPlayerModel, legs: true),
                Arms = BuildRig(player.thisPlayerModelArms, legs: false),
            };

            Plugin.Log.LogDebug($"Rig for {player.playerUsername}: body={rigs.Body != null}, arms={rigs.Arms != null}");
            return rigs;
        }

        private static Rig BuildRig(SkinnedMeshRenderer smr, bool legs)
        {
            // The first bone with a matching name wins, so duplicate names resolve to the earlier
            // entry.
            Transform Find(string name) => smr.bones.FirstOrDefault(f => f != null && f.name == name);
            Limb MakeLimb(string up, string low, string end) => new() { Upper = Find(up), Lower = Find(low), End = Find(end) };

            // The local functions above only run when called, so this null check still protects
            // them.
            if (smr == null || smr.bones == null)
                return null;

            var rig = new Rig
            {
                ArmL = MakeArm(smr, "L"),
                ArmR = MakeArm(smr, "R"),
                LegL = legs ? MakeLimb("thigh.L", "shin.L", "foot.L") : new Limb(),
                LegR = legs ? MakeLimb("thigh.R", "shin.R", "foot.R") : new Limb(),
                Hips = legs ? Find("spine") : null,
                Chest = legs ? Find("spine.002") : null,
            };

            // Without both arms the rig is useless and null is cached, so that model is never
            // posed; legs are optional.
            if (!rig.ArmL.Valid || !rig.ArmR.Valid)
            {
                Plugin.Log.LogWarning($"Arm bones not found on {smr.name} (custom model?): " +
                    string.Join(", ", smr.bones.Where(b => b != null).Select(b => b.name)));
                return null;
            }

            return rig;
        }

        private static Limb MakeArm(SkinnedMeshRenderer smr, string side)
        {
            Transform[] bones = smr.bones;
            int IndexOf(string name) => Array.FindIndex(bones, b => b != null && b.name == name);
            Transform Find(string name)
            {
                int idx = IndexOf(name);
                return idx >= 0 ? bones[idx] : null;
            }
            Transform Bone(int n) => Find($"finger{n}.{side}");

            var arm = new Limb
            {
                Upper = Find($"arm.{side}_upper"),
                Lower = Find($"arm.{side}_lower"),
                End = Find($"hand.{side}"),
                Knuckles = new[] { 2, 3, 4 }.Select(Bone).Where(t => t != null).ToArray(),
            };

            Matrix4x4[] bindposes = smr.sharedMesh != null ? smr.sharedMesh.bindposes : null;
            // Bind poses are indexed like bones; if the counts differ, the hand is posed without
            // finger opening.
            if (bindposes == null || bindposes.Length != bones.Length)
                return arm;

            var fingers = new List<Transform>();
            var open = new List<Quaternion>();
            for (int n = 1; n <= 5; n++)
            {
                foreach (string name in new[] { $"finger{n}.{side}", $"finger{n}.{side}.001" })
                {
                    int bone = IndexOf(name);
                    if (bone < 0 || bones[bone].parent == null) continue;
                    int parent = Array.IndexOf(bones, bones[bone].parent);
                    if (parent < 0) continue;

                    // The inverse bind pose gives the bone's model-space rest transform, so
                    // parent-inverse times bone is its rest local rotation.
                    Quaternion bonePose = bindposes[bone].inverse.rotation;
                    Quaternion parentPose = bindposes[parent].inverse.rotation;
                    fingers.Add(bones[bone]);
                    open.Add(Quaternion.Inverse(parentPose) * bonePose);
                }
            }

            arm.Fingers = fingers.ToArray();
            arm.OpenLocal = open.ToArray();
            return arm;
        }

        /// <summary>
        /// First-person arms: a relaxed, less aggressive guard than the body's: hands up and
        /// in front of the face, not blocking the FOV.
        /// </summary>
        private static void PoseFirstPersonArms(PlayerControllerB player, Rig rig, float w, ArmAction right)
        {
            Transform cam = player.gameplayCamera.transform;
            FirstPersonArm(rig.ArmL, cam, -1f, new ArmAction { Yield = right.Recoil }, w);
            FirstPersonArm(rig.ArmR, cam, 1f, right, w);
        }

        private static void FirstPersonArm(Limb arm, Transform cam, float side, ArmAction act, float w)
        {
            if (!arm.Valid) return;

            Vector3 eye = cam.position;
            Vector3 forward = cam.forward;
            Vector3 up = cam.up;
            Vector3 right = cam.right;

            // The distances are in metres in camera space and do not scale with the model, unlike
            // the body guard.
            float guardOut = side < 0f ? 0.42f : 0.38f;  // left held slightly further out.
            Vector3 rest = eye + forward * guardOut - up * 0.20f + right * (side * 0.19f);

            rest += (-up * 0.06f + right * (side * 0.04f)) * act.Yield;

            Vector3 punch = eye + forward * 0.95f - up * 0.1f + right * (side * 0.04f);
            Vector3 recoil = eye + forward * 0.48f - up * 0.12f + right * (side * 0.14f);
            Vector3 target = Vector3.Lerp(Vector3.Lerp(rest, punch, act.Punch), recoil, act.Recoil);

            Vector2 jitter = act.ShakeOffset;
            target += right * (jitter.x * 0.03f) + up * (jitter.y * 0.02f);

            // The pole lies low and to the outside, so the elbows drop out of view.
            Vector3 pole = eye + right * (side * 0.7f) - up * 1.0f - forward * 0.1f;
            TwoBoneIK(arm, target, pole, w);
            PoseHand(arm, act, w, up);
        }

        /// <summary>
        /// All the animation state for the ~0.37s punch + ~1.1s recoil "shake" animation.
        /// </summary>
        private struct ArmAction
        {
            public float Punch;
            public float Recoil;
            public float Time;

            public float Yield;

            /// <summary>
            /// Shake starts at full recoil strength and falls to 40 percent of the recoil amount by
            /// the end of RecoilDuration.
            /// </summary>
            public float Shake => Recoil * (1f - 0.6f * Mathf.Clamp01(Time / CombatState.RecoilDuration));
            /// <summary>
            /// The different frequencies and phase give a wobble that does not repeat as a simple
            /// diagonal.
            /// </summary>
            public Vector2 ShakeOffset => new Vector2(Mathf.Sin(Time * 22f), Mathf.Sin(Time * 16f + 1f)) * Shake;
        }
    }
}
