/*
 * Plain value pairing one position with one rotation.
 */
using Elements.Core;

namespace StrikePose;

public struct BoneState {
    public float3 position;
    public floatQ rotation;
}
