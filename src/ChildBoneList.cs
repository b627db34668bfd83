/*
 * Stores a bone's child indexes, with the first child inline and any further ones in a list
 * created on demand. An index of 0 or below means no child, which works because bone 0 is the root
 * and is never a child.
 */
using System;
using System.Collections.Generic;

namespace StrikePose;

internal struct ChildBoneList {
    public int childBoneIndex; //zero or less indicates no child
    public List<int>? additionalChildBoneIndexes; //for multiple children

    /// <summary>
    /// The list is counted only when a first child exists, since AddChildBoneIndex always fills the
    /// first slot before the list.
    /// </summary>
    public int ChildBoneCount => childBoneIndex <= 0 ? 0 : 1 + (additionalChildBoneIndexes?.Count ?? 0);

    public bool IsTerminal => ChildBoneCount == 0;
    
    public int this[int childIndex] {
        get {
            ValidateIndex(childIndex);
            if (childIndex == 0) return childBoneIndex; // Primary child
            return additionalChildBoneIndexes![childIndex - 1];
        }
        set {
            ValidateIndex(childIndex);
            if (childIndex == 0) childBoneIndex = value;
            else additionalChildBoneIndexes![childIndex - 1] = value;
        }
    }

    private void ValidateIndex(int index) {
        if(index == 0){
            if(childBoneIndex <= 0) throw new ArgumentOutOfRangeException(nameof(index));
        }
        else {
            if(additionalChildBoneIndexes == null) throw new ArgumentOutOfRangeException(nameof(index));
            if (index > additionalChildBoneIndexes.Count) throw new ArgumentOutOfRangeException(nameof(index));
        }
    }
    
    /// <summary>
    /// Empties the list but keeps it allocated, so a rebuilt hierarchy reuses it.
    /// </summary>
    public void Clear() {
        childBoneIndex = -1;
        additionalChildBoneIndexes?.Clear();
    }

    public void AddChildBoneIndex(int index) {
        if(index <= 0) throw new ArgumentOutOfRangeException(nameof(index)); //must be a positive index
        if (childBoneIndex <= 0) childBoneIndex = index; //root is at 0
        else {
            additionalChildBoneIndexes ??= new();
            additionalChildBoneIndexes.Add(index);
        }
    }
}
