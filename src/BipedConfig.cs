/*
 * Describes the skeleton layout that the parts' Build methods add bones from.
 */
namespace StrikePose;

public class BipedConfig
{
    public bool HasShoulders;
    public bool HasNeck;

    public int SpineBoneCount;
}
