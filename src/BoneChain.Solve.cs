using Elements.Core;
using System;
using System.Collections.Generic;

namespace StrikePose;

public partial class BoneChain {

    /// <summary>
    /// Forward reaching pass toward the root. The sub-base's root bone is not written: the
    /// position computed for it is added to the sub-base's accumulator instead.
    /// </summary>
    public void SolveForward(int fromBoneIndex, SubBaseSolve? stopAtRoot, float solveProgressLerp) {
        if (stopAtRoot == null) {
            SolveForward(fromBoneIndex, -1, solveProgressLerp);
            return;
        }
        var boneIndex = fromBoneIndex;
        while (boneIndex != stopAtRoot.rootBoneIndex && _boneParentIndexes[boneIndex] != stopAtRoot.rootBoneIndex) {
            boneIndex = PlaceParent(boneIndex);
        }
        stopAtRoot.accumulatedPosition += boneIndex == stopAtRoot.rootBoneIndex ? _bonePositions[boneIndex] : ComputeParentPosition(boneIndex);
    }

    /// <summary>
    /// Forward reaching pass toward the root; it ends once stopAtBoneIndex is placed, or at the root
    /// when that is -1.
    /// </summary>
    public void SolveForward(int fromBoneIndex, int stopAtBoneIndex, float solveProgressLerp) {
        var boneIndex = fromBoneIndex;
        while (boneIndex != stopAtBoneIndex && _boneParentIndexes[boneIndex] >= 0) {
            boneIndex = PlaceParent(boneIndex);
        }
    }

    /// <summary>
    /// The parent's position on the line from the bone toward the parent, at the bone's length.
    /// </summary>
    private float3 ComputeParentPosition(int boneIndex) {
        var position = _bonePositions[boneIndex];
        return position + (_bonePositions[_boneParentIndexes[boneIndex]] - position).Normalized * _boneLengths[boneIndex];
    }

    private int PlaceParent(int boneIndex) {
        var parentIndex = _boneParentIndexes[boneIndex];
        _bonePositions[parentIndex] = ComputeParentPosition(boneIndex);
        foreach (var constraint in _forwardConstraints[parentIndex]) constraint.ApplyForward();
        return parentIndex;
    }

    /// <summary>
    /// Backward reaching pass: places every child on the line toward its current position, pulled
    /// by its stiffness toward its rest offset in this bone's current frame, then walks down. When
    /// rotations are tracked, the bone's rotation follows its placed children and each child starts
    /// from its rest rotation relative to it.
    /// </summary>
    private void SolveBackwardRecursive(int boneIndex, in float3 position, float solveProgressLerp) {
        var childBones = _childBones[boneIndex];
        for (var i = 0; i < childBones.ChildBoneCount; i++) {
            var childIndex = childBones[i];
            var direction = (_bonePositions[childIndex] - position).Normalized;
            if (HasAnyStiffness) {
                var stiffness = _startStiffness[childIndex] + (_endStiffness[childIndex] - _startStiffness[childIndex]) * solveProgressLerp;
                var restDirection = (_boneRotations[boneIndex] * _initialParentOffset[childIndex]).Normalized;
                direction = (direction + (restDirection - direction) * stiffness).Normalized;
            }
            _bonePositions[childIndex] = position + direction * _boneLengths[childIndex];
            _constraints[childIndex]?.ApplyBackward();
        }

        if (ComputeRotationsDuringSolve && childBones.ChildBoneCount > 0) {
            ComputeDirectionsFromRotation(boneIndex);
            var lastForward = _boneForward[boneIndex];
            var up = _boneUp[boneIndex];
            var baseUp = up;
            IncrementallyComputeBoneRotation(boneIndex, _boneParentIndexes[boneIndex], ref lastForward, ref up, ref baseUp);
        }

        for (var i = 0; i < childBones.ChildBoneCount; i++) {
            var childIndex = childBones[i];
            if (ComputeRotationsDuringSolve) {
                _boneRotations[childIndex] = _boneRotations[boneIndex] * _initialBoneRotations[boneIndex].Inverted * _initialBoneRotations[childIndex];
            }
            SolveBackwardRecursive(childIndex, in _bonePositions[childIndex], solveProgressLerp);
        }
    }

    /// <summary>
    /// Stores each bone's initial offset from its parent in the parent's initial frame.
    /// </summary>
    private void ComputeParentRelativePositions() {
        for (var i = 0; i < BoneCount; i++) {
            var parentIndex = _boneParentIndexes[i];
            if (parentIndex < 0) continue;
            _initialParentOffset[i] = _initialBoneRotations[parentIndex].Inverted * (_initialBonePositions[i] - _initialBonePositions[parentIndex]);
        }
    }

    /// <summary>
    /// One weight per bone, sine-shaped: 0 at both ends and 1 in the middle.
    /// </summary>
    public static void ComputeSinusodialBendWeights(List<Bone> bones, List<float> weights) {
        weights.Clear();
        for (var i = 0; i < bones.Count; i++) {
            weights.Add(MathF.Sin(MathF.PI * i / (bones.Count - 1)));
        }
    }

    /// <summary>
    /// Where the chain has to span a distance shorter than its length, moves each bone along the
    /// direction by its weight times the sag of the chain bent over that distance.
    /// </summary>
    public static void PreBendChain(List<Bone> bones, List<float> bendWeights, float distance, float3 preBendDirection) {
        var chainLength = 0f;
        for (var i = 1; i < bones.Count; i++) chainLength += bones[i].Length;
        if (distance >= chainLength) return;

        var sag = 0.5f * MathF.Sqrt(chainLength * chainLength - distance * distance);
        for (var i = 0; i < bones.Count; i++) {
            bones[i].Position += preBendDirection * (bendWeights[i] * sag);
        }
    }
}
