/*
 * Plan step whose forward walk ends at the sub-base stopAtRoot.
 */
namespace StrikePose;

public abstract class ForwardSolvePhase : SolvePhase {
    public SubBaseSolve? stopAtRoot;
}
