/*
 * Builds a biped with shoulders, a neck and two spine bones, lays out its rest pose by hand, then
 * sets head, hand and foot targets, solves once and prints every bone's position and rotation. The
 * calls run in that order: RebuildBones before any bone is read, the rest pose before RebuildIK,
 * and the targets before Solve.
 */
using System;
using Elements.Core;
using Renderite.Shared;
using StrikePose;

// A made-up skeleton in a T-pose: Y is up, Z is forward, the left arm runs along -X.
var biped = new Biped();
biped.RebuildBones(new BipedConfig { HasShoulders = true, HasNeck = true, SpineBoneCount = 2 });

// Every bone rests in the Z = 0 plane with an identity rotation, so each rest frame lines up with
// the world axes.
void Place(Bone bone, float x, float y) {
    bone.InitialPosition = new float3(x, y, 0f);
    bone.InitialRotation = floatQ.Identity;
}

Place(biped.Spine.Head, 0f, 1.7f);
Place(biped.Spine.Neck, 0f, 1.55f);
Place(biped.Spine.GetSpineBone(0), 0f, 1.4f);
Place(biped.Spine.GetSpineBone(1), 0f, 1f);
// Side -1 mirrors the right side's X values onto the left, so the left hand rests at x = -0.8 and
// the right at 0.8.
foreach (var (arm, side) in new[] { (biped.LeftArm, -1f), (biped.RightArm, 1f) }) {
    Place(arm.Shoulder, side * 0.1f, 1.45f);
    Place(arm.UpperArm, side * 0.25f, 1.45f);
    Place(arm.LowerArm, side * 0.55f, 1.45f);
    Place(arm.Hand, side * 0.8f, 1.45f);
}
foreach (var (leg, side) in new[] { (biped.LeftLeg, -1f), (biped.RightLeg, 1f) }) {
    Place(leg.UpperLeg, side * 0.1f, 0.95f);
    Place(leg.LowerLeg, side * 0.1f, 0.5f);
    Place(leg.Foot, side * 0.1f, 0.05f);
}
biped.RebuildIK();

// Crouch a little, reach forward with both hands and spread the feet.
biped.Spine.TargetHeadPose = new RigidTransform(new float3(0f, 1.55f, 0.1f), floatQ.Identity);
biped.LeftArm.TargetHandPose = new RigidTransform(new float3(-0.2f, 1.2f, 0.4f), floatQ.Identity);
biped.RightArm.TargetHandPose = new RigidTransform(new float3(0.2f, 1.2f, 0.4f), floatQ.Identity);
biped.LeftLeg.TargetFootPose = new RigidTransform(new float3(-0.2f, 0.05f, 0f), floatQ.Identity);
biped.RightLeg.TargetFootPose = new RigidTransform(new float3(0.2f, 0.05f, 0f), floatQ.Identity);
biped.Solve();

foreach (var bone in biped.Chain.Bones) {
    Console.WriteLine($"bone {bone.Index,2}: position {bone.Position} rotation {bone.Rotation}");
}
