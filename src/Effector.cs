/*
 * Ties one bone to a target position and a rotation that starts as identity. BoneChain sorts
 * effectors with CompareTo, and solving pins the bone to the target.
 */
using Elements.Core;
using System;

namespace StrikePose;

public class Effector : IComparable<Effector> {
    public BoneChain Chain => TargetBone.Chain;
    public int Priority { get; set; } = 0; //lower priority is solved first
    public float3 TargetPosition { get; set; }
    public floatQ TargetRotation { get; set; } = floatQ.Identity;
    public Bone TargetBone { get; private set; }

    internal Effector(Bone bone) {
        TargetBone = bone;
    }

    public int CompareTo(Effector? other) => Priority.CompareTo(other!.Priority);
}
