/*
 * Plan step that pins one effector's bone and walks toward the root.
 */
namespace StrikePose;

public class EffectorSolve : ForwardSolvePhase {
    public bool isMidPoint;

    public int effectorIndex = -1;
}
