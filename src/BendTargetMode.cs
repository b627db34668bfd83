/*
 * Tells the two-bone solver whether its bend hint is a point or a direction.
 */
namespace StrikePose;

public enum BendTargetMode {
    TargetPoint,
    TargetVector
}
