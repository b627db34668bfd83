using Elements.Core;
using System.Collections.Generic;

namespace StrikePose;

public partial class SubBaseSolve : ForwardSolvePhase {
    public int rootBoneIndex = -1;
    public float3 accumulatedPosition;
    public List<SolvePhase> subPhases = new();
    public HashSet<int> backwardSolves = new();
    
    public int SubPhaseCount => subPhases.Count;
    public int BackwardSolveCount => backwardSolves.Count;

    /// <summary>
    /// Set to 1 / SubPhaseCount. Example: 4 sub-phases give 0.25.
    /// </summary>
    private float _centroidAverageMultiplier; //pre-computed average multiplier for centroid accumulation

    public void ComputeMultiplier() {
        // With no sub-phases this is infinity.
        _centroidAverageMultiplier = 1f / SubPhaseCount;
    }

    /// <summary>
    /// Writes the centroid of what the sub-phases gathered and clears the accumulator for the next
    /// pass. A sub-base with no sub-phases gathers nothing and leaves the position as it is.
    /// </summary>
    public void FinalizeSubBase(ref float3 rootPosition) {
        if (SubPhaseCount == 0) return;
        rootPosition = accumulatedPosition * _centroidAverageMultiplier;
        accumulatedPosition = default;
    }
}
