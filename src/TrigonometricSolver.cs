using Elements.Core;
using System;
using System.Runtime.CompilerServices;

namespace StrikePose;

public static partial class TrigonometricSolver {
    /// <summary>
    /// Accepts the three bones listed in either direction. Lengths are read from the two child
    /// bones, since each bone stores its distance to its parent.
    /// </summary>
    public static bool ValidateChainAndComputeLengths(Bone baseBone, Bone midBone, Bone endBone, out float baseLength, out float midLength) {
        // check the bones form a continuous chain and read their lengths
        if (baseBone.Parent == midBone && midBone.Parent == endBone) {
            baseLength = baseBone.Length;
            midLength = midBone.Length;
            return true;
        }
        if (endBone.Parent == midBone && midBone.Parent == baseBone) {
            baseLength = midBone.Length;
            midLength = endBone.Length;
            return true;
        }

        // NaN lengths mark an invalid chain for callers that ignore the return value.
        baseLength = float.NaN;
        midLength = float.NaN;
        return false;
    }

    public static void Pose(Bone baseBone, Bone midBone, Bone endBone, in float3 targetPoint, in float3 targetBendPoint, BendTargetMode bendTargetMode) {
        if(!ValidateChainAndComputeLengths(baseBone, midBone, endBone, out var baseLength, out var midLength))
            throw new ArgumentException("Bones must be a continuous chain");
        
        // Validated above, so the unchecked routine gets the lengths it needs.
        PoseUnsafe(baseBone, midBone, endBone, baseLength, midLength, targetPoint, targetBendPoint, bendTargetMode);
    }

    /// <summary>
    /// Two-bone solve by the law of cosines. The base bone stays; the end bone goes to the target,
    /// or as near as the lengths allow on the line toward it; the mid bone bends in the plane of
    /// that line and the hint, on the hint's side. Positions only.
    /// </summary>
    public static void PoseUnsafe(Bone baseBone, Bone midBone, Bone endBone, float baseLength, float midLength, in float3 targetPoint, in float3 targetBendPoint, BendTargetMode bendTargetMode) {
        var basePosition = baseBone.Position;
        var toTarget = targetPoint - basePosition;
        var direction = toTarget.Normalized;
        var distance = Math.Clamp(toTarget.Magnitude, MathF.Abs(baseLength - midLength), baseLength + midLength);

        var hint = bendTargetMode == BendTargetMode.TargetPoint ? targetBendPoint - basePosition : targetBendPoint;
        var bendDirection = (hint - direction * MathX.Dot(in hint, in direction)).Normalized;

        var cos = Math.Clamp((baseLength * baseLength + distance * distance - midLength * midLength) / (2f * baseLength * distance), -1f, 1f);
        midBone.Position = basePosition + direction * (baseLength * cos) + bendDirection * (baseLength * MathF.Sqrt(1f - cos * cos));
        endBone.Position = basePosition + direction * distance;
    }
}
