/*
 * Checks BoneChain on small chains built by Rig. It covers effectors on straight and branched
 * chains, a chain with no effectors, forward and backward passes run alone, stiffness, the angle
 * constraint, bend weights and pre-bending, and the chain's bookkeeping. Each test sets effectors,
 * constraints and stiffness before Ready, which rebuilds and resets to the initial pose. It then
 * solves for some iterations and compares positions, with LengthsKept checking each bone's
 * distance to its parent against its length.
 */
using System;
using System.Linq;
using Elements.Core;
using Xunit;
using static StrikePose.Tests.Rig;

namespace StrikePose.Tests;

public class BoneChainSolveTests {
    /// <summary>
    /// On the last bone, and on a bone whose child has to follow it.
    /// </summary>
    [Theory]
    [InlineData(3, 1.5f)]
    [InlineData(2, 1.2f)]
    public void EffectorOnStraightChainReachesTarget(int boneIndex, float targetHeight) {
        // Bones sit at y = 0 to 3. Target (1, 1.5) is about 1.80 from the root, within three unit
        // lengths. Target (1, 1.2) for bone 2 is about 1.56 away, within its two, and bone 3 must
        // follow it.
        var chain = Straight(4);
        chain.AddEffector(chain.GetBone(boneIndex)).TargetPosition = V(1f, targetHeight, 0f);
        Ready(chain);
        chain.Solve(10);

        Near(V(1f, targetHeight, 0f), chain.Positions[boneIndex], 1e-3f);
        Near(chain.InitialPositions[0], chain.Positions[0], 1e-6f);
        LengthsKept(chain, 1e-4f);
    }

    [Fact]
    public void BranchesReachTheirTargetsOrStretchTowardThem() {
        // Bone 1 branches to the left (2, 3) and to the right (4, 5).
        float3[] positions = { V(0f, 0f, 0f), V(0f, 1f, 0f), V(-1f, 1f, 0f), V(-2f, 1f, 0f), V(1f, 1f, 0f), V(2f, 1f, 0f) };
        int[] parents = { -1, 0, 1, 2, 1, 4 };
        var chain = Chain(positions, parents);
        var left = chain.AddEffector(chain.GetBone(3));
        var right = chain.AddEffector(chain.GetBone(5));
        // Reachable only once the branching bone turns toward them.
        left.TargetPosition = V(-2.2f, 1.2f, 0f);
        right.TargetPosition = V(-1.2f, 2.2f, 0f);
        Ready(chain);
        chain.Solve(20);
        Near(left.TargetPosition, chain.Positions[3], 1e-3f);
        Near(right.TargetPosition, chain.Positions[5], 1e-3f);
        LengthsKept(chain, 1e-4f);

        // About 6.1 from the root, past the three units from root to bone 3, so the left branch
        // should lie straight from bone 1 toward the target, with bones 2 and 3 one and two units
        // along it.
        left.TargetPosition = V(-6f, 1f, 0f);
        chain.ResetToInitialPose();
        chain.Solve(20);
        var toTarget = (left.TargetPosition - chain.Positions[1]).Normalized;
        Near(chain.Positions[1] + toTarget, chain.Positions[2], 1e-2f);
        Near(chain.Positions[1] + toTarget * 2f, chain.Positions[3], 1e-2f);
        LengthsKept(chain, 1e-4f);
    }

    [Fact]
    public void WithoutEffectorsTheChainKeepsItsInitialPose() {
        float3[] positions = { V(0f, 0f, 0f), V(0f, 1f, 0f), V(1f, 2f, 0f), V(-1f, 2f, 0f) };
        var chain = Chain(positions, new[] { -1, 0, 1, 1 });
        Ready(chain);
        chain.Solve(5);

        for (var i = 0; i < chain.BoneCount; i++) Near(positions[i], chain.Positions[i], 1e-6f);
    }

    [Fact]
    public void PartialPassesMoveOnlyTheirSideOfTheBone() {
        var chain = Straight(5);
        Ready(chain);
        chain.Positions[4] = V(1f, 3.5f, 0f);
        // Only bones 4 down to 2 move: bone 2 is placed, and bones 1 and 0 must stay exactly where
        // they were.
        chain.SolveForward(chain.GetBone(4), chain.GetBone(2));
        Assert.NotEqual(V(0f, 2f, 0f), chain.Positions[2]);
        Near(V(0f, 1f, 0f), chain.Positions[1], 0f);
        Near(V(0f, 0f, 0f), chain.Positions[0], 0f);
        Assert.Equal(1f, MathX.Distance(chain.Positions[4], chain.Positions[3]), 4);
        Assert.Equal(1f, MathX.Distance(chain.Positions[3], chain.Positions[2]), 4);

        chain.ResetToInitialPose();
        chain.Positions[1] = V(1f, 0f, 0f);
        // Placing each child on the line toward its old position, as the backward pass does, puts
        // bone 2 one unit from (1, 0, 0) toward (0, 2, 0), near (0.553, 0.894, 0), while bones 1
        // and 0 stay put.
        chain.SolveBackward(chain.GetBone(1));
        Near(V(1f, 0f, 0f), chain.Positions[1], 0f);
        Near(V(0f, 0f, 0f), chain.Positions[0], 0f);
        for (var i = 2; i < 5; i++) Assert.Equal(1f, MathX.Distance(chain.Positions[i], chain.Positions[i - 1]), 4);
        Assert.NotEqual(V(0f, 2f, 0f), chain.Positions[2]);
    }

    [Fact]
    public void StiffBoneKeepsItsRestAngleToItsParent() {
        var chain = Straight(4);
        chain.AddEffector(chain.GetBone(3)).TargetPosition = V(1.5f, 1.5f, 0f);
        // Stiffness 1 at both start and end turns bone 2's direction from bone 1 fully onto its
        // rest offset. The bend at bone 1 stays under 0.5 degrees, and the chain must bend at bone
        // 2 instead.
        chain.GetBone(2).StartStiffness = 1f;
        chain.GetBone(2).EndStiffness = 1f;
        Ready(chain);
        chain.Solve(10);
        Assert.True(Bend(chain.Positions[0], chain.Positions[1], chain.Positions[2]) < 0.5f);
        Assert.True(Bend(chain.Positions[1], chain.Positions[2], chain.Positions[3]) > 10f);
        LengthsKept(chain, 1e-4f);

        chain.ResetToInitialPose();
        chain.Solve(1);
        foreach (var p in chain.Positions.ToArray()) Assert.True(float.IsFinite(p.x + p.y + p.z));
    }

    [Fact]
    public void AngleConstraintLimitsTheBendAtTheParent() {
        float BendAtSecondBone(float? maxAngle) {
            var chain = Straight(4);
            chain.AddEffector(chain.GetBone(3)).TargetPosition = V(1f, 1f, 0f);
            // The constraint sits on bone 2 but limits the bend at bone 1, between segments 0–1
            // and 1–2; 0.5 degrees of slack is allowed over the 20.
            if (maxAngle.HasValue) chain.GetBone(2).EnsureConstraint<AngleConstraint>().MaxAngle = maxAngle.Value;
            Ready(chain);
            chain.Solve(10);
            LengthsKept(chain, 1e-4f);
            return Bend(chain.Positions[0], chain.Positions[1], chain.Positions[2]);
        }

        Assert.True(BendAtSecondBone(20f) <= 20.5f);
        // Target (1, 1) is about 1.41 from the root, well inside reach, so without the constraint
        // the chain folds past 20 degrees.
        Assert.True(BendAtSecondBone(null) > 20f);

        var forward = Straight(4);
        forward.GetBone(2).EnsureConstraint<AngleConstraint>().MaxAngle = 20f;
        Ready(forward);
        forward.Positions[3] = V(1.5f, 1.5f, 0f);
        forward.SolveForward(forward.GetBone(3));
        Assert.True(Bend(forward.Positions[0], forward.Positions[1], forward.Positions[2]) <= 20.5f);
        LengthsKept(forward, 1e-4f);
    }

    [Fact]
    public void AngleConstraintNeedsAGrandparentAndAnAngleUpToNinety() {
        float3[] Solved(bool constrained) {
            var chain = Straight(3);
            chain.AddEffector(chain.GetBone(2)).TargetPosition = V(1f, 0.5f, 0f);
            // Bone 1's parent is the root, so there is no grandparent to measure a bend against.
            // Even at 5 degrees, the solved positions must match the unconstrained ones exactly.
            if (constrained) chain.GetBone(1).EnsureConstraint<AngleConstraint>().MaxAngle = 5f;
            Ready(chain);
            chain.Solve(10);
            return chain.Positions.ToArray();
        }

        Assert.Equal(Solved(false), Solved(true));
        Assert.Throws<ArgumentOutOfRangeException>(() => new AngleConstraint().MaxAngle = 91f);
    }

    [Fact]
    public void BendWeightsAndPreBend() {
        var chain = Straight(5);
        Ready(chain);
        var bones = chain.Bones.ToList();
        var weights = new System.Collections.Generic.List<float>();
        BoneChain.ComputeSinusodialBendWeights(bones, weights);
        Assert.Equal(new[] { 0f, 0.707f, 1f, 0.707f, 0f }, weights.Select(w => MathF.Round(w, 3)));

        // Distance 4 equals the four unit bones' total length, so nothing is bent and the
        // positions stay at rest.
        BoneChain.PreBendChain(bones, weights, 4f, V(0f, 0f, 1f));
        Assert.Equal(chain.InitialPositions.ToArray(), chain.Positions.ToArray());

        BoneChain.PreBendChain(bones, weights, V(0f, 3f, 0f), V(0f, 0f, 1f));
        // Spanning 3 with length 4 gives a sag of 0.5 * sqrt(16 - 9) = 0.5 * sqrt 7, about 1.32,
        // added along +Z to the middle bone, whose weight is 1.
        Near(V(0f, 2f, 0.5f * MathF.Sqrt(7f)), chain.Positions[2], 1e-5f);
        Near(V(0f, 0f, 0f), chain.Positions[0], 0f);
        // MathF.Sin(MathF.PI) is not exactly zero, so the end bone moves by about 1e-7; hence the
        // small tolerance.
        Near(V(0f, 4f, 0f), chain.Positions[4], 1e-6f);
    }

    [Fact]
    public void SlipsInChainBookkeeping() {
        var chain = Straight(4);
        chain.SetBoneCount(2);
        Assert.Equal(2, chain.BoneCount);
        Assert.Equal(V(0f, 1f, 0f), chain.InitialPositions[1]);
        Assert.Equal(0, chain.ParentIndexes[1]);

        var looped = Straight(3);
        // A bone that is its own parent makes a loop, and Rebuild throws.
        looped.GetBone(0).ParentIndex = 0;
        Assert.Throws<Exception>(() => looped.Rebuild());

        Assert.Equal("bone", Assert.Throws<ArgumentNullException>(() => chain.AddEffector(null!)).ParamName);

        // A slot freed by removal or Clear comes back as a fresh bone.
        var reused = Straight(3);
        foreach (var bone in reused.Bones) {
            bone.EnsureConstraint<AngleConstraint>();
            bone.EndStiffness = 1f;
        }
        reused.RemoveLastBone();
        var added = reused.AddBone();
        // The new bone in the freed slot has no constraint, zero end stiffness and a zero initial
        // position.
        Assert.True(added.Constraint == null && added.EndStiffness == 0f);
        Assert.Equal(V(0f, 0f, 0f), added.InitialPosition);
        reused.Clear();
        reused.AddBone();
        reused.AddBone().ParentIndex = 0;
        reused.Rebuild();
        // After Clear, the two new bones carry none of the old stiffness.
        Assert.False(reused.HasAnyStiffness);
    }
}
