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
}
