using Elements.Core;
using Renderite.Shared;

namespace StrikePose;
/// <summary>
/// Represents 1/5 section of a character rig (either the Spine, one of the
/// arms or one of the legs). All sections share the BoneChain of their Biped.
/// </summary>
public abstract class BipedPart
{
    public Biped Biped { get; private set; }
    /// <summary>
    /// Every part shares its Biped's chain, so the bone indices of all five parts live in one index
    /// space.
    /// </summary>
    protected BoneChain Chain => Biped.Chain;

    public BipedPart(Biped biped)
    {
        Biped = biped;
    }

    /// <summary>
    /// Keeps the effector of the part's end bone at its internal target pose, so that the chain
    /// gives the bone the target's rotation.
    /// </summary>
    protected void SetEffectorTarget(Bone bone, in RigidTransform pose)
    {
        Effector effector = Chain.TryGetEffector(bone)!;
        effector.TargetPosition = pose.position;
        effector.TargetRotation = pose.rotation;
    }
}
