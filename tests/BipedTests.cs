/*
 * Checks Biped solving on a hand-built T-pose. It tests the skeleton's up and forward axes, and
 * that rest targets give back the rest pose. It tests that head, hands and feet take their target
 * poses while bone lengths hold, and that moving and turning every target moves and turns the
 * whole solved pose alike. It also tests that elbow and knee hints pick the bend side and that a
 * hips target is followed. TPose builds the rig, SetRestTargets and Reach set the five targets,
 * and each test compares bones with Rig's Near and Same.
 */
using System;
using System.Linq;
using Elements.Core;
using Renderite.Shared;
using Xunit;
using static StrikePose.Tests.Rig;

namespace StrikePose.Tests;

public class BipedTests {
    /// <summary>
    /// A T-pose: head at 1.7, the spine down to the hips at 1.0, arms along -X (left) and +X,
    /// legs straight down.
    /// </summary>
    static Biped TPose() {
        var biped = new Biped();
        biped.RebuildBones(new BipedConfig { HasShoulders = true, HasNeck = true, SpineBoneCount = 2 });
        var (spine, left, right) = (biped.Spine, biped.LeftArm, biped.RightArm);
        var pose = new (Bone bone, float x, float y)[] {
            (spine.Head, 0f, 1.7f), (spine.Neck, 0f, 1.55f), (spine.GetSpineBone(0), 0f, 1.4f), (spine.GetSpineBone(1), 0f, 1f),
            (left.Shoulder, -0.1f, 1.45f), (left.UpperArm, -0.25f, 1.45f), (left.LowerArm, -0.55f, 1.45f), (left.Hand, -0.8f, 1.45f),
            (right.Shoulder, 0.1f, 1.45f), (right.UpperArm, 0.25f, 1.45f), (right.LowerArm, 0.55f, 1.45f), (right.Hand, 0.8f, 1.45f),
            (biped.LeftLeg.UpperLeg, -0.1f, 0.95f), (biped.LeftLeg.LowerLeg, -0.1f, 0.5f), (biped.LeftLeg.Foot, -0.1f, 0.05f),
            (biped.RightLeg.UpperLeg, 0.1f, 0.95f), (biped.RightLeg.LowerLeg, 0.1f, 0.5f), (biped.RightLeg.Foot, 0.1f, 0.05f),
        };
        // Identity rest rotations put every bone frame on the world axes, so a target rotation is
        // also the bone's turn away from rest.
        foreach (var (bone, x, y) in pose) {
            bone.InitialPosition = V(x, y, 0f);
            bone.InitialRotation = floatQ.Identity;
        }
        biped.RebuildIK();
        return biped;
    }

    static RigidTransform Rest(Bone bone) => new(bone.InitialPosition, bone.InitialRotation);

    static void SetRestTargets(Biped biped) {
        biped.Spine.TargetHeadPose = Rest(biped.Spine.Head);
        biped.LeftArm.TargetHandPose = Rest(biped.LeftArm.Hand);
        biped.RightArm.TargetHandPose = Rest(biped.RightArm.Hand);
        biped.LeftLeg.TargetFootPose = Rest(biped.LeftLeg.Foot);
        biped.RightLeg.TargetFootPose = Rest(biped.RightLeg.Foot);
    }

    /// <summary>
    /// A fixed rotation off every axis. LookRotation squares the slanted up to its forward, so
    /// target rotations are checked away from the easy cases.
    /// </summary>
    static readonly floatQ Turn = floatQ.LookRotation(V(0.3f, -0.2f, 1f), V(0.1f, 1f, 0.2f));

    /// <summary>
    /// Head lowered and forward, hands in front, feet apart, each target turned; map moves them.
    /// </summary>
    static (Bone bone, RigidTransform target)[] Reach(Biped biped, Func<float3, float3> move, floatQ turn) {
        // The position goes through move and the rotation is turned by turn, so one rigid motion
        // passed to both moves the whole target set as one body.
        RigidTransform At(float3 position, floatQ rotation) => new(move(position), turn * rotation);
        var targets = new[] {
            (biped.Spine.Head, At(V(0f, 1.6f, 0.1f), Turn)),
            (biped.LeftArm.Hand, At(V(-0.25f, 1.2f, 0.35f), Turn * Turn)),
            (biped.RightArm.Hand, At(V(0.25f, 1.25f, 0.3f), Turn.Inverted)),
            (biped.LeftLeg.Foot, At(V(-0.2f, 0.05f, 0.05f), Turn)),
            (biped.RightLeg.Foot, At(V(0.2f, 0.05f, -0.05f), floatQ.Identity)),
        };
        biped.Spine.TargetHeadPose = targets[0].Item2;
        biped.LeftArm.TargetHandPose = targets[1].Item2;
        biped.RightArm.TargetHandPose = targets[2].Item2;
        biped.LeftLeg.TargetFootPose = targets[3].Item2;
        biped.RightLeg.TargetFootPose = targets[4].Item2;
        biped.Solve();
        return targets;
    }

    [Fact]
    public void SkeletonFacesForwardAndUp() {
        var biped = TPose();
        // The expected axes match how the T-pose is laid out: Y up, Z forward.
        Near(V(0f, 1f, 0f), biped.SkeletonUp, 1e-4f);
        Near(V(0f, 0f, 1f), biped.SkeletonForward, 1e-4f);
        Assert.Throws<ArgumentNullException>(() => biped.RebuildBones(null!));
    }

    [Fact]
    public void RestTargetsGiveTheRestPose() {
        var biped = TPose();
        SetRestTargets(biped);
        biped.Solve();
        // Without a hips target, the hips go at the rest distance below the head.
        Near(V(0f, -0.7f, 0f), biped.Spine.InternalTargetHipsPose!.Value.position - biped.Spine.InternalTargetHeadPose.position, 1e-4f);
        // Every bone, not just the targeted ones, must come back to its rest position and rotation
        // within 1e-3.
        for (var i = 0; i < biped.Chain.BoneCount; i++) {
            Near(biped.Chain.InitialPositions[i], biped.Chain.Positions[i], 1e-3f);
            Same(biped.Chain.InitialRotations[i], biped.Chain.Rotations[i], 1e-3f);
        }
    }

    [Fact]
    public void EndBonesTakeTheirTargetPoses() {
        var biped = TPose();
        foreach (var (bone, target) in Reach(biped, p => p, floatQ.Identity)) {
            Near(target.position, bone.Position, 1e-3f);
            Same(target.rotation, bone.Rotation, 1e-3f);
        }
        LengthsKept(biped.Chain, 1e-3f);
    }

    [Fact]
    public void MovedAndTurnedTargetsMoveAndTurnThePose() {
        var biped = TPose();
        Reach(biped, p => p, floatQ.Identity);
        // ToArray takes a copy, since the second Reach overwrites the chain's positions and
        // rotations.
        var positions = biped.Chain.Positions.ToArray();
        var rotations = biped.Chain.Rotations.ToArray();

        // Forward +X with up +Y is a quarter turn about Y that takes +Z onto +X.
        var quarter = floatQ.LookRotation(V(1f, 0f, 0f), V(0f, 1f, 0f));
        // Each target is turned by the quarter turn and shifted by (3, 0, -2). The loop then
        // expects every solved bone to have moved the same way.
        Reach(biped, p => quarter * p + V(3f, 0f, -2f), quarter);
        for (var i = 0; i < positions.Length; i++) {
            Near(quarter * positions[i] + V(3f, 0f, -2f), biped.Chain.Positions[i], 1e-3f);
            Same(quarter * rotations[i], biped.Chain.Rotations[i], 1e-3f);
        }
    }

    [Fact]
    public void ElbowAndKneeHintsPickTheBendSide() {
        var biped = TPose();
        SetRestTargets(biped);
        // The hand target sits 0.3 inside its rest spot at x = -0.8, and the foot 0.35 above its
        // rest height of 0.05, so both limbs have to bend.
        biped.LeftArm.TargetHandPose = new RigidTransform(V(-0.5f, 1.45f, 0f), floatQ.Identity);
        biped.LeftLeg.TargetFootPose = new RigidTransform(V(-0.1f, 0.4f, 0f), floatQ.Identity);
        // The hints sit one unit in front (side 1) or behind (side -1), and the elbow and knee
        // must end more than 0.05 on that side.
        foreach (var side in new[] { 1f, -1f }) {
            biped.LeftArm.TargetElbowPosition = V(-0.4f, 1.45f, side);
            biped.LeftLeg.TargetKneePosition = V(-0.1f, 0.6f, side);
            biped.Solve();
            Assert.True(biped.LeftArm.LowerArm.Position.z * side > 0.05f);
            Assert.True(biped.LeftLeg.LowerLeg.Position.z * side > 0.05f);
        }
    }

    [Fact]
    public void HipsFollowAGivenTarget() {
        var biped = TPose();
        SetRestTargets(biped);
        // The target is 0.05 above the hips' rest height of 1.0 and 0.1 forward; 0.02 of slack is
        // allowed.
        biped.Spine.TargetHipsPose = new RigidTransform(V(0f, 1.05f, 0.1f), floatQ.Identity);
        biped.Solve();
        Near(V(0f, 1.05f, 0.1f), biped.Spine.SpineBottom.Position, 0.02f);
    }
}
