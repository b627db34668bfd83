using Elements.Core;
using Renderite.Shared;

namespace StrikePose;
public class BipedArm : BipedPart
{
    public readonly Chirality Side;

    /// <summary>
    /// Target position for the hand.
    /// <br/>
    /// Note this is in external space (space being
    /// the space of this gameobject, when biped.Solve() is called). The units of this
    /// property don't have to be the same as the units being used on the character
    /// </summary>
    public RigidTransform TargetHandPose;
    /// <summary>
    /// If not null this overrides the position of the elbow
    /// bend target (the second positional hint for trignonometric rig solving).
    /// <br/>
    /// Note this is in external space (space being the space of this gameobject,
    /// when <see cref="Biped.Solve"/> is called). The units of this
    /// property don't have to be the same as the units being used on the character
    /// </summary>
    public float3? TargetElbowPosition;

    /// <summary>
    /// This is the <see cref="TargetHandPose"/>, converted to the"iternal" coordinate
    /// space (e.g. space with the solve offset factored in). This is the space all internal
    /// calculations are done in.
    /// </summary>
    public RigidTransform InternalTargetHandPose { get; private set; }

    /// <summary>
    /// This is the <see cref="TargetElbowPosition"/>, converted to the"iternal" coordinate
    /// space (e.g. space with the solve offset factored in). This is the space all internal
    /// calculations are done in.
    /// </summary>
    public float3? InternalElbowPosition { get; private set; }

    public Bone Shoulder { get; private set; }
    public Bone UpperArm { get; private set; }
    public Bone LowerArm { get; private set; }
    public Bone Hand { get; private set; }

    public BipedArm(Biped biped, Chirality side) : base(biped)
    {
        Side = side;
    }

    /// <summary>
    /// Without shoulders the upper arm hangs straight from SpineTop. The shoulder bone, when
    /// present, sits between the spine and the upper arm.
    /// </summary>
    internal void Build(BipedConfig config)
    {
        Bone root = Biped.Spine.SpineTop;
        if (config.HasShoulders) {
            Shoulder = Chain.AddBone();
            Shoulder.ParentIndex = root.Index;
            root = Shoulder;
        } else {
            // Cleared so that a rebuild without shoulders leaves no stale bone behind from an
            // earlier config.
            Shoulder = null;
        }
        UpperArm = Chain.AddBone();
        UpperArm.ParentIndex = root.Index;
        LowerArm = Chain.AddBone();
        LowerArm.ParentIndex = UpperArm.Index;
        Hand = Chain.AddBone();
        Hand.ParentIndex = LowerArm.Index;
        Chain.AddEffector(Hand);
    }

    internal void ComputeInternalTargetPoses()
    {
        // Must run after the solve offset is computed for this frame, or the targets are converted
        // with a stale offset.
        InternalTargetHandPose = Biped.ApplySolveOffset(TargetHandPose);
        InternalElbowPosition = Biped.ApplySolveOffset(TargetElbowPosition);
        SetEffectorTarget(Hand, InternalTargetHandPose);
    }

    internal void Solve()
    {
        // The null check skips this step when the config has no shoulders.
        Shoulder?.FixChildrenToRelativeToCurrentPose();

        // The elbow bends toward InternalElbowPosition when set, else toward a fixed down vector.
        TrigonometricSolver.Pose(
            UpperArm, LowerArm, Hand, InternalTargetHandPose.position,
            InternalElbowPosition ?? float3.Down,
            InternalElbowPosition.HasValue ? BendTargetMode.TargetPoint : BendTargetMode.TargetVector);
    }
}
