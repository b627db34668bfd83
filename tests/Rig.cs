using System;
using Elements.Core;
using Xunit;

namespace StrikePose.Tests;

internal static class Rig {
    public static float3 V(float x, float y, float z) => new(x, y, z);

    /// <summary>
    /// A chain from initial positions; each bone's parent is the one before it unless parents say
    /// otherwise. Effectors, constraints and stiffness go on before Rebuild.
    /// </summary>
    public static BoneChain Chain(float3[] positions, int[]? parents = null, floatQ[]? rotations = null) {
        var chain = new BoneChain();
        for (var i = 0; i < positions.Length; i++) {
            var bone = chain.AddBone();
            bone.InitialPosition = positions[i];
            bone.InitialRotation = rotations?[i] ?? floatQ.Identity;
            if (i > 0) bone.ParentIndex = parents?[i] ?? i - 1;
        }
        return chain;
    }

    /// <summary>
    /// Bones one unit apart along +Y.
    /// </summary>
    public static BoneChain Straight(int count) {
        var positions = new float3[count];
        for (var i = 0; i < count; i++) positions[i] = V(0f, i, 0f);
        return Chain(positions);
    }

    public static void Ready(BoneChain chain) {
        chain.Rebuild();
        chain.ResetToInitialPose();
    }

    public static void Near(float3 expected, float3 actual, float tolerance) =>
        Assert.True(MathX.Distance(expected, actual) <= tolerance, $"expected {expected}, got {actual}");

    /// <summary>
    /// Two rotations match when they turn the forward and up axes alike.
    /// </summary>
    public static void Same(floatQ expected, floatQ actual, float tolerance) {
        Near(expected * float3.Forward, actual * float3.Forward, tolerance);
        Near(expected * float3.Up, actual * float3.Up, tolerance);
    }

    public static void LengthsKept(BoneChain chain, float tolerance) {
        for (var i = 1; i < chain.BoneCount; i++) {
            var distance = MathX.Distance(chain.Positions[i], chain.Positions[chain.ParentIndexes[i]]);
            Assert.True(MathF.Abs(distance - chain.BoneLengths[i]) <= tolerance, $"bone {i}: {distance} vs {chain.BoneLengths[i]}");
        }
    }

    /// <summary>
    /// Degrees between the directions from a to b and from b to c.
    /// </summary>
    public static float Bend(float3 a, float3 b, float3 c) =>
        MathF.Acos(Math.Clamp(MathX.Dot((b - a).Normalized, (c - b).Normalized), -1f, 1f)) * 180f / MathF.PI;
}
