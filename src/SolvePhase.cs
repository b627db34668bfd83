/*
 * Base of plan steps; BoneChain dispatches on the concrete type.
 */
namespace StrikePose;

public abstract class SolvePhase {
}
