/*
 * A Bone is a light handle to one slot of its BoneChain: Index selects an entry in the chain's
 * parallel arrays, and most properties return refs into those arrays, so reading or assigning them
 * works directly on the chain's data. Hierarchy comes from ParentIndex, with children and
 * constraints looked up through the chain. Remove detaches the handle by clearing Chain and
 * setting Index to -1.
 */
using Renderite.Shared;
using System;
using Elements.Core;

namespace StrikePose;
public class Bone
{
    public BoneChain Chain { get; private set; }

    /// <summary>
    /// Index into the Chain 
    /// </summary>
    public int Index { get; internal set; }

    /// <summary>
    /// Remove sets Index to -1, so any negative index marks a detached bone.
    /// </summary>
    public bool IsRemoved => Index < 0;

    public ref float3 Position => ref Chain.Positions[Index];
    public ref float3 Forward => ref Chain.ForwardDirs[Index];
    public ref float3 Up => ref Chain.UpDirs[Index];
    public ref floatQ Rotation => ref Chain.Rotations[Index];
    public ref float3 InitialPosition => ref Chain.InitialPositions[Index];
    public ref floatQ InitialRotation => ref Chain.InitialRotations[Index];
    public ref float3 InitialForward => ref Chain.InitialFowardDirs[Index];
    public ref float3 InitialUp => ref Chain.InitialUpDirs[Index];

    public float Length => Chain.BoneLengths[Index];
    public ref int ParentIndex => ref Chain.ParentIndexes[Index];

    public ref float StartStiffness => ref Chain.StartStiffness[Index];

    public ref float EndStiffness => ref Chain.EndStiffness[Index];

    public BoneConstraint Constraint => Chain.GetConstraint(Index);

    public int ChildCount => Chain.GetChildBoneCount(Index);

    public Bone GetChild(int childIndex) => Chain.GetBone(Chain.GetChildIndex(Index, childIndex));

    /// <summary>
    /// Walks up through the ancestors, so this is true for a grandparent as well as a direct
    /// parent.
    /// </summary>
    public bool IsChildOf(Bone parent)
    {
        Bone current = this;
        do {
            if (current.Parent == parent) {
                return true;
            }
            current = current.Parent;
        } while (current != null);
        return false;
    }

    public Bone Parent {
        get {
            CheckRemoved();
            int parentIndex = ParentIndex;
            // A negative parent index marks a root bone, which has no parent.
            return parentIndex < 0 ? null : Chain.GetBone(parentIndex);
        }
    }

    public void ClearConstraint()
    {
        Chain.ClearConstraint(Index);
    }

    public TConstraint EnsureConstraint<TConstraint>() where TConstraint : BoneConstraint, new()
    {
        // An existing constraint of the requested type is returned as is; otherwise SetConstraint
        // supplies one.
        if (Chain.GetConstraint(Index) is TConstraint constraint) {
            return constraint;
        }
        return Chain.SetConstraint<TConstraint>(Index);
    }

    /// <summary>
    /// Places each child at its initial offset from this bone, turned and moved with this bone's
    /// change from its initial pose, and turns the child's rotation by the same change.
    /// </summary>
    public void FixChildrenToRelativeToCurrentPose()
    {
        // If the bone still has its initial rotation, change is identity and each child returns to
        // its initial offset; a 90 degree turn rotates that offset by 90 degrees too.
        floatQ change = Rotation * InitialRotation.Inverted;
        for (int i = 0; i < ChildCount; i++) {
            Bone child = GetChild(i);
            child.Position = Position + change * (child.InitialPosition - InitialPosition);
            child.Rotation = change * child.InitialRotation;
        }
    }

    public Bone(BoneChain chain, int index)
    {
        Chain = chain;
        Index = index;
    }

    internal void Remove()
    {
        // Checking first makes a second Remove throw.
        CheckRemoved();
        Chain = null;
        Index = -1;
    }

    private void CheckRemoved() {
        if (IsRemoved) {
            throw new InvalidOperationException("This bone has been removed");
        }
    }
}
