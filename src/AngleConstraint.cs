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
    
}
