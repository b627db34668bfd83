using Renderite.Shared;
using System;
using Elements.Core;

namespace StrikePose;

public partial class Biped
{
    public BoneChain Chain { get; private set; }
    public BipedSpine Spine { get; private set; }
    public BipedArm LeftArm { get; private set; }
    public BipedArm RightArm { get; private set; }
    public BipedLeg LeftLeg { get; private set; }
    public BipedLeg RightLeg { get; private set; }

    /// <summary>
    /// Forward direction of the character skeleton at the start of the solve.
    /// This may not be exactly valid as the biped is "blind" during creation (its
    /// been asked to specify the configuration of the skeleton in blind). It
    /// does guarantee orthogonality with <see cref="SkeletonUp"/> but not much
    /// more than that.
    /// </summary>
    public float3 SkeletonForward { get; private set; }
    /// <summary>
    /// Up direction of the character skeleton at the start of the solve
    /// </summary>
    public float3 SkeletonUp { get; private set; }
    /// <summary>
    /// This is the orientation the skeleton had when the solve started, as such this
    /// may not be exactly valid as the biped is "blind" when creating its bones (its had
    /// the configuration of the skeleton specified to it without access to any bones).
    /// Although as the <see cref="SkeletonUp"/> and <see cref="SkeletonForward"/> directions
    /// should generally be close for a biped this doesn't have much impact.
    /// </summary>
    public floatQ SkeletonOrientation { get; private set; }

    /// <summary>
    /// This is average of all the effector target positions ("average" 
    /// determined by weight)
    /// </summary>
    public float3 SolveEffectorCenter { get; private set; }
    /// <summary>
    /// This is the average of all the skeleton bone positions ("average" determined
    /// by weight)
    /// <br/>
    /// This should give a position in the "center" of the characters body
    /// (that is subject to being assigned "reasonably") in its current pose.
    /// This will be in whatever space the bone positions are in
    /// </summary>
    public float3 SolveSkeletonCenter { get; private set; }
    public floatQ SolveRotationOffset { get; private set; }
    /// <summary>
    /// Up direction of the character skeleton at the start of the solve
    /// </summary>
    public float3 SolveUp { get; private set; }
    /// <summary>
    /// Forward direction of the character skeleton at the start of the solve
    /// </summary>
    public float3 SolveForward { get; private set; }

    /// <summary>
    /// The parts are created before the chain, but they read the chain only through the Biped when
    /// built, so this order is harmless.
    /// </summary>
    public Biped()
    {
        Spine = new BipedSpine(this);
        LeftArm = new BipedArm(this, Chirality.Left);
        RightArm = new BipedArm(this, Chirality.Right);
        LeftLeg = new BipedLeg(this, Chirality.Left);
        RightLeg = new BipedLeg(this, Chirality.Right);
        Chain = new BoneChain();
    }

    /// <summary>
    /// Clears the chain, then rebuilds it with the spine first, because arms and legs parent their
    /// first bones to SpineTop and SpineBottom.
    /// </summary>
    public void RebuildBones(BipedConfig config)
    {
        if (config == null) {
            throw new ArgumentNullException(nameof(config));
        }

        // Without the clear, every rebuild would append a second skeleton to the chain.
        Chain.Clear();

        // The spine has to be built before the limbs, since SpineTop and SpineBottom read spine
        // bones that only exist after this call.
        Spine.Build(config);
        LeftArm.Build(config);
        RightArm.Build(config);
        LeftLeg.Build(config);
        RightLeg.Build(config);
    }

    /// <summary>
    /// Biped is "blind" when building its bones i.e. its been given the 
    /// configuration of the body, but has no access to the details of the
    /// gameobjects forming the body. This function computes all the additional
    /// bits of metric infomation that requires having the objects available.
    /// </summary>
    public void RebuildIK()
    {
        Chain.Rebuild();

        ComputeSkeletonMetrics();

        Spine.ComputeMetrics();
    }

    /// <summary>
    /// Run inverse kinematics for the character
    /// </summary>
    public void Solve()
    {
        // Each solve starts from the initial pose, so results never carry over from one frame to
        // the next.
        Chain.ResetToInitialPose();

        ComputeSolveOffset();

        ComputeInternalTargetPoses();

        // SolveSpine throws unless the hips pose has been set, so this call has to come before it.
        ComputeHipsPose();
        ComputeChestPose();
        Spine.SolveSpine();

        // Do arms before the legs, testing seems to indicate this is better
        SolveArms();
        SolveLegs();

        Chain.ComputeInternalDirections();

        Chain.ApplyEffectorRotations();

        Chain.ComputeExternalRotations();
        // Solving happens in internal space, so the results are mapped back out to external space
        // at the very end.
        TransformBonesToSolveOffset();
    }

    private void ComputeChestPose() {
    }

    private void SolveLegs()
    {
        // Fixes the leg roots to the current hips pose so they follow the solved spine bottom.
        Spine.SpineBottom.FixChildrenToRelativeToCurrentPose();
        LeftLeg.Solve();
        RightLeg.Solve();
    }

    private void SolveArms()
    {
        // Fixes the arm roots to the current top of the spine so they follow the solved chest.
        Spine.SpineTop.FixChildrenToRelativeToCurrentPose();
        LeftArm.Solve();
        RightArm.Solve();
    }

    private void ComputeInternalTargetPoses()
    {
        Spine.ComputeInternalTargetPoses();
        LeftArm.ComputeInternalTargetPoses();
        RightArm.ComputeInternalTargetPoses();
        LeftLeg.ComputeInternalTargetPoses();
        RightLeg.ComputeInternalTargetPoses();
    }

    /// <summary>
    /// A null transform stays null, so a missing optional target stays missing after conversion.
    /// </summary>
    internal RigidTransform? ApplySolveOffset(RigidTransform? transform)
    {
        return transform.HasValue ? ApplySolveOffset(transform.Value) : null;
    }

    internal float3? ApplySolveOffset(float3? pos)
    {
        return pos.HasValue ? ApplySolveOffset(pos.Value) : null;
    }

    internal RigidTransform ApplySolveOffset(RigidTransform transform)
    {
        float3 position = ApplySolveOffset(transform.position);
        floatQ rotation = ApplySolveOffset(transform.rotation);
        return new RigidTransform(in position, in rotation);
    }

    internal float3 ApplySolveOffset(float3 position)
    {
        return SolveSkeletonCenter + SolveRotationOffset * (position - SolveEffectorCenter);
    }

    internal floatQ ApplySolveOffset(floatQ rotation)
    {
        return SolveRotationOffset * rotation;
    }

    /// <summary>
    /// Up runs from SpineBottom toward the Head in the initial pose; forward is square to it and
    /// to the skeleton's left-to-right axis.
    /// </summary>
    private void ComputeSkeletonMetrics()
    {
        SkeletonUp = (Spine.Head.InitialPosition - Spine.SpineBottom.InitialPosition).Normalized;
        float3 leftToRight = RightArm.UpperArm.InitialPosition - LeftArm.UpperArm.InitialPosition;
        SkeletonForward = MathX.Cross(leftToRight, SkeletonUp).Normalized;
        SkeletonOrientation = floatQ.LookRotation(SkeletonForward, SkeletonUp);
    }

    /// <summary>
    /// Finds the offset that maps the targets into the internal space, where the targets' facing
    /// (up from the feet toward the head, forward where the head target faces) is the skeleton's.
    /// </summary>
    private void ComputeSolveOffset()
    {
        float3 head = Spine.TargetHeadPose.position;
        float3 leftFoot = LeftLeg.TargetFootPose.position;
        float3 rightFoot = RightLeg.TargetFootPose.position;
        SolveEffectorCenter = (head + LeftArm.TargetHandPose.position + RightArm.TargetHandPose.position + leftFoot + rightFoot) / 5f;

        float3 boneSum = float3.Zero;
        foreach (float3 position in Chain.Positions) {
            boneSum += position;
        }
        SolveSkeletonCenter = boneSum / Chain.BoneCount;

        float3 up = (head - (leftFoot + rightFoot) * 0.5f).Normalized;
        float3 forward = Spine.TargetHeadPose.rotation * (Spine.Head.InitialRotation.Inverted * SkeletonForward);
        forward = (forward - up * MathX.Dot(forward, up)).Normalized;
        SolveRotationOffset = SkeletonOrientation * floatQ.LookRotation(forward, up).Inverted;
        SolveUp = SolveRotationOffset * up;
        SolveForward = SolveRotationOffset * forward;
    }

    /// <summary>
    /// Without a hips target, the hips go from the head target toward the middle of the feet, at
    /// the skeleton's rest distance from Head to SpineBottom but no farther than the feet.
    /// </summary>
    private void ComputeHipsPose()
    {
        if (Spine.TargetHipsPose != null) {
            return;
        }
        float3 head = Spine.InternalTargetHeadPose.position;
        float3 feetCenter = (LeftLeg.InternalTargetFootPose.position + RightLeg.InternalTargetFootPose.position) * 0.5f;
        float distance = Math.Min(MathX.Distance(Spine.Head.InitialPosition, Spine.SpineBottom.InitialPosition), MathX.Distance(head, feetCenter));
        float3 position = head + (feetCenter - head).Normalized * distance;
        Spine.InternalTargetHipsPose = new RigidTransform(position, Spine.SpineBottom.InitialRotation);
    }

    /// <summary>
    /// Maps every bone from the internal space back to the targets' space.
    /// </summary>
    private void TransformBonesToSolveOffset()
    {
        floatQ inverse = SolveRotationOffset.Inverted;
        Span<float3> positions = Chain.Positions;
        Span<floatQ> rotations = Chain.Rotations;
        for (int i = 0; i < Chain.BoneCount; i++) {
            positions[i] = SolveEffectorCenter + inverse * (positions[i] - SolveSkeletonCenter);
            rotations[i] = inverse * rotations[i];
        }
    }
}
