using Elements.Core;
using System;

namespace StrikePose;

public partial class BoneChain {

    /// <summary>
    /// A bone's internal frame is LookRotation(forward, up) of its directions; its external
    /// rotation is that frame times its internal rotation, fixed here from the initial pose.
    /// </summary>
    private void ComputeInternalRotations() {
        ComputeForwardDirections(InitialPositions, InitialFowardDirs);
        for (var i = 0; i < BoneCount; i++) {
            var forward = _initialBoneForward[i];
            var up = _initialBoneRotations[i] * float3.Up;
            // An up along the forward direction can't be made square to it; the rotation's forward
            // serves instead.
            if (MathF.Abs(MathX.Dot(in up, in forward)) > 0.9999f) up = _initialBoneRotations[i] * float3.Forward;
            _initialBoneUp[i] = (up - forward * MathX.Dot(in up, in forward)).Normalized;
            _initialInternalRotation[i] = floatQ.LookRotation(in forward, in _initialBoneUp[i]).Inverted * _initialBoneRotations[i];
        }
    }

    /// <summary>
    /// Points from the bone to its first child; a terminal bone continues the direction from its
    /// parent to itself.
    /// </summary>
    private float3 ComputeForwardDirection(int boneIndex, ReadOnlySpan<float3> positions) {
        var childBones = _childBones[boneIndex];
        if (childBones.ChildBoneCount > 0) return (positions[childBones[0]] - positions[boneIndex]).Normalized;
        return (positions[boneIndex] - positions[_boneParentIndexes[boneIndex]]).Normalized;
    }

    /// <summary>
    /// Carries up along with the shortest turn from lastForward to the bone's forward direction,
    /// so no twist is added, and moves lastForward on to that direction.
    /// </summary>
    private float3 TransferBoneUpRotation(int boneIndex, ref float3 lastForward, ref float3 up, ref float3 baseUp) {
        var forward = _boneForward[boneIndex];
        up = floatQ.FromToRotation(in lastForward, in forward) * up;
        up = (up - forward * MathX.Dot(in up, in forward)).Normalized;
        lastForward = forward;
        return up;
    }

    /// <summary>
    /// The inverse of ComputeRotationFromDirections: the directions of the bone's internal frame.
    /// </summary>
    private void ComputeDirectionsFromRotation(int boneIndex) {
        var frame = _boneRotations[boneIndex] * _initialInternalRotation[boneIndex].Inverted;
        _boneForward[boneIndex] = frame * float3.Forward;
        _boneUp[boneIndex] = frame * float3.Up;
    }

    /// <summary>
    /// Forward directions from the current positions; each up turns with its forward direction.
    /// </summary>
    public void ComputeInternalDirections() {
        for (var i = 0; i < BoneCount; i++) {
            var lastForward = _boneForward[i];
            var up = _boneUp[i];
            var baseUp = up;
            _boneForward[i] = ComputeForwardDirection(i, Positions);
            _boneUp[i] = TransferBoneUpRotation(i, ref lastForward, ref up, ref baseUp);
        }
    }

    /// <summary>
    /// Each effector's bone takes the effector's target rotation, with directions to match.
    /// </summary>
    public void ApplyEffectorRotations() {
        foreach (var effector in _effectors) {
            var boneIndex = effector.TargetBone.Index;
            _boneRotations[boneIndex] = effector.TargetRotation;
            ComputeDirectionsFromRotation(boneIndex);
        }
    }

    public void ComputeExternalRotations() {
        for (var i = 0; i < BoneCount; i++) {
            ComputeRotationFromDirections(i);
        }
    }
}
