using Elements.Core;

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
}
