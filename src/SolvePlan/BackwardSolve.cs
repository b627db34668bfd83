/*
 * Plan step that re-places a subtree outward from startBoneIndex's current position.
 */
namespace StrikePose.SolvePlan;

public class BackwardSolve : SolvePhase {
    public int startBoneIndex = -1;
}
