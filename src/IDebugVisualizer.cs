namespace StrikePose;

/// <summary>
/// Sink for debug drawing that a caller may hand to <see cref="BoneChain.Debug"/>.
/// </summary>
public interface IDebugVisualizer {
}
