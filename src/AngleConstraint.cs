using Elements.Core;
using System;

namespace StrikePose;

public partial class AngleConstraint : BoneConstraint {

    private float _maxAngle;
    
    private bool _valid;
    
    private int _selfIndex;
    private int _parentIndex;
    private int _referenceParentIndex;
    
    public float MaxAngle {
        get => _maxAngle;
        set {
            // Limited to 0 to 90 degrees; the value is taken as degrees.
            if (value < 0f || value > 90f) throw new ArgumentOutOfRangeException("Angle must be between 0 and 90 degress");
            _maxAngle = value;
        }
    }
    
    
    internal override void Rebuild() {
        _selfIndex = Bone.Index;
        _parentIndex = Bone.ParentIndex;
        _referenceParentIndex = Bone.Parent?.ParentIndex ?? -1;
        // Needs the bone, its parent and its grandparent; otherwise the constraint is marked
        // invalid.
        _valid = _selfIndex >= 0 && _parentIndex >= 0 && _referenceParentIndex >= 0;
    }

    /// <summary>
    /// Forward pass: the parent has just been placed from this bone, so the grandparent, which the
    /// pass places next, is swung toward this bone's segment until the angle is within MaxAngle.
    /// </summary>
    public override void ApplyForward() {
        if (!_valid) return;
        var positions = Chain.Positions;
        var parentPosition = positions[_parentIndex];
        var boneDirection = (positions[_selfIndex] - parentPosition).Normalized;
        var parentDirection = (parentPosition - positions[_referenceParentIndex]).Normalized;
        positions[_referenceParentIndex] = parentPosition - LimitDirection(parentDirection, boneDirection) * Chain.BoneLengths[_parentIndex];
    }

    /// <summary>
    /// Backward pass: the bone has just been placed from its parent, so its direction is swung
    /// toward the parent's segment until the angle is within MaxAngle.
    /// </summary>
    public override void ApplyBackward() {
        if (!_valid) return;
        var positions = Chain.Positions;
        var parentPosition = positions[_parentIndex];
        var boneDirection = (positions[_selfIndex] - parentPosition).Normalized;
        var parentDirection = (parentPosition - positions[_referenceParentIndex]).Normalized;
        positions[_selfIndex] = parentPosition + LimitDirection(boneDirection, parentDirection) * Chain.BoneLengths[_selfIndex];
    }

    /// <summary>
    /// The direction, turned toward the axis in their plane until it is at most MaxAngle from it.
    /// </summary>
    private float3 LimitDirection(float3 direction, float3 axis) {
        var cos = MathX.Dot(in direction, in axis);
        var maxAngle = _maxAngle * MathF.PI / 180f;
        if (cos >= MathF.Cos(maxAngle)) return direction;
        var side = (direction - axis * cos).Normalized;
        return axis * MathF.Cos(maxAngle) + side * MathF.Sin(maxAngle);
    }
    
}
