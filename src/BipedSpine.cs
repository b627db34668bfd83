using System;
using System.Collections.Generic;
using Elements.Core;
using Renderite.Shared;

namespace StrikePose;

/// <summary>
/// Represents gameobjects and related properties that
///  make up the biped spine (and the head).
/// </summary>
public partial class BipedSpine : BipedPart
{
    /// <summary>
    /// Target pose for the head, placing the head at the designaed position and orientation.
    /// Note this is in external space and the units of this property don't have to be the
    /// same as the units being used on the character
    /// </summary>
    public RigidTransform TargetHeadPose;
    /// <summary>
    /// If non null, specifies the target position for the hips (e.g. the origin of the skeleton). If
    /// null using a basic computed hips position that takes into account the position of the feet,
    /// but does not (yet) take into account the orientation of the feet.
    /// </summary>
    public RigidTransform? TargetHipsPose;

    /// <summary>
    /// This is the <see cref="TargetHeadPose"/>, converted to the"iternal" coordinate
    /// space (e.g. space with the solve offset factored in). This is the space all internal
    /// calculations are done in.
    /// </summary>
    public RigidTransform InternalTargetHeadPose { get; private set; }

    /// <summary>
    /// This is the <see cref="TargetHipsPose"/>, converted to the"iternal" coordinate
    /// space (e.g. space with the solve offset factored in). This is the space all internal
    /// calculations are done in.
    /// </summary>
    public RigidTransform? InternalTargetHipsPose { get; internal set; }

    public Bone Head { get; private set; }
    public Bone Neck { get; private set; }

    public int SpineBoneCount => _spineBones.Count;
    public Bone SpineTop => _spineBones[0];
    public Bone SpineBottom => _spineBones[_spineBones.Count - 1];

    public Bone GetSpineBone(int index)
    {
        return _spineBones[index];
    }

    List<Bone> _spineBones = new();
    List<Bone> _allSpineBones = new();
    List<float> _spineBendWeights = new();

    public BipedSpine(Biped biped) : base(biped) { }

    /// <summary>
    /// The head is the root bone. The neck and spine hang from it in order, so index 0 of the spine
    /// list is nearest the head.
    /// </summary>
    internal void Build(BipedConfig config)
    {
        _allSpineBones.Clear();

        Head = Chain.AddBone();
        Chain.AddEffector(Head);
        _allSpineBones.Add(Head);
        if (config.HasNeck) {
            Neck = Chain.AddBone();
            // The neck hangs from the head; without one, the first spine bone attaches straight to
            // the head.
            Neck.ParentIndex = Head.Index;
            _allSpineBones.Add(Neck);
        } else {
            Neck = null;
        }

        _spineBones.Clear();
        for (int ii = 0; ii < config.SpineBoneCount; ++ii) {
            Bone bone = Chain.AddBone();
            // BoneCount - 2 is the bone added just before this one. For example, with a neck, the
            // first spine bone gets the neck as its parent.
            bone.ParentIndex = Chain.GetBone(Chain.BoneCount - 2).Index;
            _spineBones.Add(bone);
            _allSpineBones.Add(bone);
        }
    }

    internal void ComputeMetrics()
    {
        // Weights cover the head, neck and spine together, so there is one entry per bone in
        // _allSpineBones.
        BoneChain.ComputeSinusodialBendWeights(_allSpineBones, _spineBendWeights);
    }

    internal void ComputeInternalTargetPoses()
    {
        InternalTargetHeadPose = Biped.ApplySolveOffset(TargetHeadPose);
        InternalTargetHipsPose = Biped.ApplySolveOffset(TargetHipsPose);
        SetEffectorTarget(Head, InternalTargetHeadPose);
    }

    public void SolveSpine()
    {
        // The hips target can be null, but the spine can't be solved without one.
        if (InternalTargetHipsPose == null) {
            throw new InvalidOperationException("Hips pose must be computed before solving spine");
        }

        float headHipsDist = MathX.Distance(
            InternalTargetHeadPose.position, InternalTargetHipsPose.Value.position);

        // Pre-bends the chain backward against the head-to-hips distance before iterating.
        BoneChain.PreBendChain(
            _allSpineBones, _spineBendWeights, 
            headHipsDist, -Biped.SolveForward);


        int numIterations = 8;
        // With 8 iterations the step is 1/7, so t goes 0, 1/7, ..., 1 and the last pass runs at
        // full weight.
        float solveLerpStep = 1.0f / (numIterations - 1);
        for (int ii = 0; ii < numIterations; ++ii) {
            float t = ii * solveLerpStep;
            SolveHips(t);
            SolveHead(t);
        }

        // The chest turns with the solved spine, so that the arms it carries turn with it and the
        // spine bone below it stays where the solve put it.
        if (SpineTop != SpineBottom) {
            Bone next = SpineTop.GetChild(0);
            SpineTop.Rotation = floatQ.FromToRotation(next.InitialPosition - SpineTop.InitialPosition, next.Position - SpineTop.Position) * SpineTop.InitialRotation;
        }
    }

    private void SolveHips(float solveLerp)
    {
        // Pins the spine bottom to the hips target, then propagates the change up the chain.
        SpineBottom.Position = InternalTargetHipsPose.Value.position;
        SpineBottom.Rotation = InternalTargetHipsPose.Value.rotation;
        Chain.SolveForward(SpineBottom, null, solveLerp);
    }

    private void SolveHead(float solveLerp)
    {
        // Pins the head to its target, then propagates the change down the chain.
        Head.Position = InternalTargetHeadPose.position;
        Head.Rotation = InternalTargetHeadPose.rotation;
        Chain.SolveBackward(Head, solveLerp);
    }
}
