/*
 * Base of per-bone constraints: SetConstraint binds one to a bone, Clear unbinds it, and the
 * chain's Rebuild refreshes it before solving.
 */
namespace StrikePose;

public abstract class BoneConstraint {
    public BoneChain Chain => Bone.Chain;
    public Bone Bone { get; private set; }

    internal void Initialize(Bone bone) => Bone = bone;
    internal void Clear() => Bone = null!;
    
    public abstract void ApplyForward();
    public abstract void ApplyBackward();
    internal abstract void Rebuild();
}
