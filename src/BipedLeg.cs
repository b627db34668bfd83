using Elements.Core;
using Renderite.Shared;

namespace StrikePose;
public class BipedLeg : BipedPart
{
    public readonly Chirality Side;

    /// <summary>
    /// Target pose for the foot.
    /// <br/>
    /// Note this is in external space (space being the space of this gameobject,
    /// when Biped.Solve() is called). The units of this
    /// property don't have to be the same as the units being used on the character
    /// </summary>
    public RigidTransform TargetFootPose;

    /// <summary>
    /// If not null this overrides the position of the knee
    /// bend target (the second positional hint for trignonometric rig solving).
    /// <br/>
    /// Note this is in external space (space being the space of this gameobject,
    /// when Biped.Solve() is called). The units of this
    /// property don't have to be the same as the units being used on the character
    /// </summary>
    public float3? TargetKneePosition;

    /// <summary>
    /// This is the <see cref="TargetFootPose"/>, converted to the"iternal" coordinate
    /// space (e.g. space with the solve offset factored in). This is the space all internal
    /// calculations are done in.
    /// </summary>
    public RigidTransform InternalTargetFootPose { get; private set; }

    /// <summary>
    /// This is the <see cref="TargetKneePosition"/>, converted to the"iternal" coordinate
    /// space (e.g. space with the solve offset factored in). This is the space all internal
    /// calculations are done in.
    /// </summary>
    public float3? InternalTargetKneePosition { get; private set; }

    public Bone UpperLeg { get; private set; }
    public Bone LowerLeg { get; private set; }
    public Bone Foot { get; private set; }

    public BipedLeg(Biped biped, Chirality side) : base(biped)
    {
        Side = side;
    }

    internal void Build(BipedConfig config)
    {
        // The upper leg hangs from SpineBottom, the last spine bone built.
        Bone root = Biped.Spine.SpineBottom;
        UpperLeg = Chain.AddBone();
        UpperLeg.ParentIndex = root.Index;
        LowerLeg = Chain.AddBone();
        LowerLeg.ParentIndex = UpperLeg.Index;
        Foot = Chain.AddBone();
        Foot.ParentIndex = LowerLeg.Index;
        Chain.AddEffector(Foot);
    }

    internal void ComputeInternalTargetPoses()
    {
        InternalTargetFootPose = Biped.ApplySolveOffset(TargetFootPose);
        InternalTargetKneePosition = Biped.ApplySolveOffset(TargetKneePosition);
        SetEffectorTarget(Foot, InternalTargetFootPose);
    }

    /// <summary>
    /// The knee bends toward InternalTargetKneePosition when set, else toward the solve forward
    /// direction.
    /// </summary>
    internal void Solve()
    {
        // The foot rotation reaches the bone later, through its effector.
        TrigonometricSolver.Pose(
            UpperLeg, LowerLeg, Foot, InternalTargetFootPose.position,
            InternalTargetKneePosition ?? Biped.SolveForward,
            InternalTargetKneePosition.HasValue ? BendTargetMode.TargetPoint : BendTargetMode.TargetVector);
    }
}
