/*
 * Checks the pose the stance puts on the local player's bones, which are found by name on the body
 * and first-person arm models. It also checks the stance weight that fades the pose in and out and
 * scales the upper-body emote layer. Positions are compared within 0.01.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CombatMode.Tests;

public class PoseTests
{
    private static Transform Bone(SkinnedMeshRenderer model, string name) => model.bones.First(b => b.name == name);

    private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"{actual} is not {expected}");

    [Fact]
    public void In_the_stance_the_right_hand_comes_to_its_guard_the_feet_stay_and_a_punch_reaches_forward()
    {
        Round round = Host.NewRound();
        // The enemy waits at z 5, so the punch below hits nothing.
        round.Enemy.transform.position = new Vector3(0f, 0f, 5f);
        SkinnedMeshRenderer body = round.Local.thisPlayerModel;
        Transform shoulder = Bone(body, "arm.R_upper"), hand = Bone(body, "hand.R");
        Vector3 footL = Bone(body, "foot.L").position, footR = Bone(body, "foot.R").position;
        float reach = 0.54f;
        Host.Hold(true);
        Host.Frames(20);
        Vector3 guard = hand.position - shoulder.position;
        // The guard offset of the hand from the shoulder scales with reach; for example, 0.55 ×
        // 0.54 ≈ 0.297 forward, 0.135 up and −0.043 on x.
        Near(new Vector3(-0.08f * reach, 0.25f * reach, 0.55f * reach), guard);
        Near(footL, Bone(body, "foot.L").position);
        Near(footR, Bone(body, "foot.R").position);
        // The crouch drops the spine below 0.95, where the unposed body keeps it at 1 (see the
        // last test).
        Assert.True(Bone(body, "spine").position.y < 0.95f);

        Host.Click();
        // Click and six frames end 7 frames, 0.117 s, after the click, which is inside that
        // window.
        Host.Frames(6); // the punch is held out from 0.09 to 0.15 s
        Assert.True((hand.position - shoulder.position).z > guard.z + 0.2f);
    }

    [Fact]
    public void The_weight_fades_in_and_out_scales_the_emote_layer_and_is_cleared_when_dead()
    {
        Round round = Host.NewRound();
        CombatState state = CombatState.Get(round.Local);
        Animator animator = round.Local.playerBodyAnimator;
        int emotes = animator.GetLayerIndex("UpperBodyEmotes");
        animator.SetLayerWeight(emotes, 0.8f);
        Host.Frames(1);
        Assert.Equal(0.8f, animator.GetLayerWeight(emotes)); // untouched out of the stance

        // The weight moves by 0.1 each frame: ten held frames reach 1 and ten released frames
        // return to 0. The emote layer is multiplied by one minus the weight, 0.8 × 0.9 here, and
        // is left alone outside the stance.
        Host.Hold(true);
        Host.Frames(1);
        Assert.Equal(0.1f, state.Weight, 4);
        Host.Frames(1);
        Assert.Equal(0.8f * 0.9f, animator.GetLayerWeight(emotes), 4);
        Host.Frames(8);
        Assert.Equal(1f, state.Weight);
        Host.Hold(false);
        Host.Frames(1);
        Assert.Equal(0.9f, state.Weight, 4);
        Host.Frames(9);
        Assert.Equal(0f, state.Weight);

        Host.Hold(true);
        Host.Frames(10);
        // Death ends the stance and clears the weight at once instead of fading it.
        round.Local.isPlayerDead = true;
        Host.Frames(1);
        Assert.Equal((false, 0f), (state.Active, state.Weight));
    }

    [Fact]
    public void A_body_without_arm_bones_is_skipped_with_one_warning_and_the_first_person_hands_come_before_the_camera()
    {
        Round round = Host.NewRound();
        SkinnedMeshRenderer body = round.Local.thisPlayerModel, arms = round.Local.thisPlayerModelArms;
        // Without any arm.* bones, the body pose is skipped with one warning over twenty frames,
        // and the spine keeps its rest position (0, 1, 0).
        body.bones = body.bones.Where(b => !b.name.StartsWith("arm.")).ToArray();
        Host.Hold(true);
        Host.Frames(20);
        Assert.Equal(1, Host.Count("Arm bones not found on LOD1"));
        Assert.Equal(new Vector3(0f, 1f, 0f), Bone(body, "spine").position);
        Vector3 eye = round.Local.gameplayCamera.transform.position;
        // The first-person hands are still posed, at fixed offsets from the camera: 0.19 to each
        // side, 0.2 down, and 0.38 or 0.42 ahead.
        Near(eye + new Vector3(0.19f, -0.2f, 0.38f), Bone(arms, "hand.R").position);
        Near(eye + new Vector3(-0.19f, -0.2f, 0.42f), Bone(arms, "hand.L").position);
    }
}
