// Stands in for the outside library Renderite.Shared, which no registry serves; written from the
// calls that StrikePose makes.
using Elements.Core;

namespace Renderite.Shared;

public struct RigidTransform {
    public float3 position;
    public floatQ rotation;

    public RigidTransform(in float3 position, in floatQ rotation) {
        this.position = position;
        this.rotation = rotation;
    }
}

public enum Chirality {
    Left,
    Right
}
