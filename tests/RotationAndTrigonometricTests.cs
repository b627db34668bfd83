/*
 * Tests that a bone chain recovers each bone's rotation from its pose, and that the two-bone
 * trigonometric solver places bones. Rotations are rebuilt by running three chain steps in a fixed
 * order after Ready. The two-bone cases trace their expected joint positions from the arm's
 * lengths of one and one.
 */
using System;
using Elements.Core;
using Xunit;
using static StrikePose.Tests.Rig;

namespace StrikePose.Tests;

public class RotationAndTrigonometricTests {
    static readonly floatQ Tilted = floatQ.LookRotation(V(1f, 0.5f, 0.3f), V(0.2f, 1f, -0.4f));

    static BoneChain TiltedChain() {
        float3[] positions = { V(0f, 0f, 0f), V(0.3f, 1f, 0.1f), V(0.5f, 2f, -0.2f), V(1f, 2.6f, 0f) };
        // The four bones start with four different rotations, including a twice-applied and an
        // inverted tilt, so each index is checked against its own value.
        return Chain(positions, rotations: new[] { Tilted, floatQ.Identity, Tilted * Tilted, Tilted.Inverted });
    }

    /// <summary>
    /// Direction, effector and external steps run in this order in every test that rebuilds
    /// rotations.
    /// </summary>
    static void ComputeRotations(BoneChain chain) {
        chain.ComputeInternalDirections();
        chain.ApplyEffectorRotations();
        chain.ComputeExternalRotations();
    }

    [Fact]
    public void RestPoseGivesBackTheInitialRotations() {
        var chain = TiltedChain();
        Ready(chain);
        ComputeRotations(chain);
        // With Ready called and no Solve, each rebuilt rotation must match its initial one to
        // within 1e-4.
        for (var i = 0; i < chain.BoneCount; i++) Same(chain.InitialRotations[i], chain.Rotations[i], 1e-4f);
    }

    [Fact]
    public void RotationsFollowTheSolvedPoseAndEffectorTargets() {
        var chain = TiltedChain();
        var effector = chain.AddEffector(chain.GetBone(3));
        effector.TargetPosition = V(1.5f, 1f, 0.5f);
        effector.TargetRotation = Tilted;
        Ready(chain);
        chain.Solve(10);
        ComputeRotations(chain);

        // Each change of rotation is the shortest turn of the bone's forward direction: no twist.
        for (var i = 0; i < 3; i++) {
            var change = chain.Rotations[i] * chain.InitialRotations[i].Inverted;
            var forward = (chain.Positions[i + 1] - chain.Positions[i]).Normalized;
            Same(floatQ.FromToRotation(chain.InitialFowardDirs[i], forward), change, 1e-4f);
        }
        // The end bone has no next bone to aim at, so it must take the effector's target rotation.
        Same(Tilted, chain.Rotations[3], 1e-5f);
    }

    [Fact]
    public void ChildrenAreFixedToTheBonesCurrentPose() {
        float3[] positions = { V(0f, 0f, 0f), V(0f, 1f, 0f), V(1f, 1f, 0f), V(0f, 2f, 0f) };
        // Bones 2 and 3 both hang from bone 1.
        var chain = Chain(positions, new[] { -1, 0, 1, 1 });
        Ready(chain);
        var bone = chain.GetBone(1);
        var turn = floatQ.LookRotation(V(1f, 0f, 0f), V(0f, 1f, 0f));
        bone.Position = V(5f, 0f, 0f);
        bone.Rotation = turn;
        // Child offsets are turned by `turn`, which sends local x to -z and keeps y. Bone 2's
        // offset (1,0,0) lands at (5,0,-1), and bone 3's offset (0,1,0) lands at (5,1,0).
        bone.FixChildrenToRelativeToCurrentPose();

        Near(V(5f, 0f, -1f), chain.Positions[2], 1e-5f);
        Near(V(5f, 1f, 0f), chain.Positions[3], 1e-5f);
        Same(turn, chain.Rotations[2], 1e-5f);
    }

    static BoneChain Arm() {
        var chain = Chain(new[] { V(0f, 2f, 0f), V(1f, 2f, 0f), V(2f, 2f, 0f) });
        Ready(chain);
        return chain;
    }

    [Fact]
    public void TwoBonesReachTheTargetAndBendTowardTheHint() {
        var chain = Arm();
        var (upper, lower, hand) = (chain.GetBone(0), chain.GetBone(1), chain.GetBone(2));
        // The target is 1.5 away, inside the reach of 2, so the elbow sits at x=0.75, about 0.66
        // off the line. An upward hint puts it near y=2.66.
        TrigonometricSolver.Pose(upper, lower, hand, V(1.5f, 2f, 0f), V(0f, 1f, 0f), BendTargetMode.TargetVector);
        Near(V(1.5f, 2f, 0f), hand.Position, 1e-4f);
        Assert.True(lower.Position.y > 2.5f);
        LengthsKept(chain, 1e-4f);

        // A hint point below the line puts the elbow near y=1.34.
        TrigonometricSolver.Pose(upper, lower, hand, V(1.5f, 2f, 0f), V(0.75f, 1f, 0f), BendTargetMode.TargetPoint);
        Near(V(1.5f, 2f, 0f), hand.Position, 1e-4f);
        Assert.True(lower.Position.y < 1.5f);
        LengthsKept(chain, 1e-4f);

        // The target is about 7.07 away, beyond the reach of 2, so the arm lies straight along
        // (1,1,0).
        TrigonometricSolver.Pose(upper, lower, hand, V(5f, 7f, 0f), V(0f, 1f, 0f), BendTargetMode.TargetVector);
        var toTarget = V(1f, 1f, 0f).Normalized;
        Near(V(0f, 2f, 0f) + toTarget, lower.Position, 1e-4f);
        Near(V(0f, 2f, 0f) + toTarget * 2f, hand.Position, 1e-4f);
    }

    [Fact]
    public void TwoBonesSolveInEitherOrderButOnlyAsAChain() {
        var chain = Arm();
        var (upper, lower, hand) = (chain.GetBone(0), chain.GetBone(1), chain.GetBone(2));
        // With the bones reversed, the hand stays put and the root moves to the target.
        TrigonometricSolver.Pose(hand, lower, upper, V(1f, 3f, 0f), V(0f, 1f, 0f), BendTargetMode.TargetVector);
        Near(V(2f, 2f, 0f), hand.Position, 0f);
        Near(V(1f, 3f, 0f), upper.Position, 1e-4f);
        LengthsKept(chain, 1e-4f);

        // Bones passed out of chain order throw ArgumentException.
        Assert.Throws<ArgumentException>(() =>
            TrigonometricSolver.Pose(upper, hand, lower, V(1f, 3f, 0f), V(0f, 1f, 0f), BendTargetMode.TargetVector));
    }
}
