/*
 * Holds a bone hierarchy as parallel arrays indexed by bone, where bone 0 is the root and every
 * other bone names a parent, and solves it toward effector targets. Bones, effectors and
 * constraints are edited first, and Rebuild then derives child lists, terminals, lengths, the
 * solve plan and constraint data from them. Rebuild sorts effectors by Priority and flattens them
 * into a list of phases: effector walks toward the root, sub-base merges at branching bones, and
 * backward re-placements of side branches. Solve runs full passes. Each pass is a forward run over
 * that list, then the roots are put back at their initial pose, and then a backward pass runs
 * outward from them.
 */
using Elements.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using StrikePose.SolvePlan;

namespace StrikePose;

public partial class BoneChain {
    
    public IDebugVisualizer? Debug;

    /// <summary>
    /// Bones with no children, found by RebuildHierarchy; RecomputeLengths walks upward from each
    /// of them.
    /// </summary>
    private List<int> _terminalBoneIndexes = new();

    /// <summary>
    /// Kept sorted by Priority once RebuildSolvePlan runs, and solve phases refer to effectors by
    /// their position in this list.
    /// </summary>
    private List<Effector> _effectors = new();
    
    /// <summary>
    /// At most one effector per bone, since AddEffector rejects a second one for the same bone.
    /// </summary>
    private Dictionary<Bone, Effector> _effectorsByBone = new();
    
    /// <summary>
    /// Flat phase list built by BuildLinearSolvePlan and run front to back by SolveForward.
    /// </summary>
    private List<SolvePhase> _solvePlan = new();
    
    /// <summary>
    /// Bones with a negative parent index; FullSolvePass pins these to their initial pose before
    /// the backward pass.
    /// </summary>
    private List<int> _rootBoneIndexes = new();
    
    /// <summary>
    /// This and the per-bone arrays below share one index and one capacity; slots from BoneCount up
    /// to the capacity are spare and may hold old data.
    /// </summary>
    private Bone[] _bones;
    
    private float3[] _bonePositions;
    
    private float3[] _boneForward;
    
    private float3[] _boneUp;
    
    private floatQ[] _boneRotations;
    
    private float3[] _initialBonePositions;
    
    private floatQ[] _initialBoneRotations;
    
    private float3[] _initialBoneForward;
    
    private float3[] _initialBoneUp;
    
    /// <summary>
    /// Right-hand factor in ComputeRotationFromDirections, multiplied onto the look rotation built
    /// from the bone's directions.
    /// </summary>
    private floatQ[] _initialInternalRotation;
    
    private float3[] _initialParentOffset;
    
    /// <summary>
    /// Distance from each bone to its parent in the initial pose, 0 for bone 0; RecomputeLengths
    /// uses -1 as a not-yet-measured mark.
    /// </summary>
    private float[] _boneLengths;
    
    private float[] _startStiffness;
    
    private float[] _endStiffness;
    
    private BoneConstraint[] _constraints;
    
    /// <summary>
    /// For each bone, the constraints of its children, gathered by ComputeConstraintData.
    /// </summary>
    private SlimList<BoneConstraint>[] _forwardConstraints;
    
    /// <summary>
    /// -1 means no parent; once Rebuild has checked the hierarchy, only bone 0 may have none.
    /// </summary>
    private int[] _boneParentIndexes;

    /// <summary>
    /// Children of each bone, rebuilt from the parent indexes by RebuildHierarchy.
    /// </summary>
    private ChildBoneList[] _childBones;

    public int BoneCount { get; private set; }
    
    /// <summary>
    /// Allocated slots, which can exceed BoneCount when SetBoneCount grows by doubling.
    /// </summary>
    public int BoneCapacity => _bonePositions?.Length ?? 0;
    
    /// <summary>
    /// Set by ComputeGlobalParameters during Rebuild.
    /// </summary>
    public bool HasAnyStiffness { get; private set; }
    
    public bool ComputeRotationsDuringSolve => HasAnyStiffness; //whether to also compute rotations during solving, or just directions

    public IEnumerable<Bone> Bones => _bones.Take(BoneCount);

    /// <summary>
    /// These span views cover only the first BoneCount slots, so a span taken earlier keeps its old
    /// length, or its old array after a reallocation, and must be fetched again after bones are
    /// added or removed.
    /// </summary>
    public Span<float3> Positions => _bonePositions.AsSpan(0, BoneCount);

    public Span<float3> ForwardDirs => _boneForward.AsSpan(0, BoneCount);

    public Span<float3> UpDirs => _boneUp.AsSpan(0, BoneCount);

    public Span<floatQ> Rotations => _boneRotations.AsSpan(0, BoneCount);

    public Span<float3> InitialPositions => _initialBonePositions.AsSpan(0, BoneCount);

    public Span<float3> InitialFowardDirs => _initialBoneForward.AsSpan(0, BoneCount);

    public Span<float3> InitialUpDirs => _initialBoneUp.AsSpan(0, BoneCount);

    public Span<floatQ> InitialRotations => _initialBoneRotations.AsSpan(0, BoneCount);

    public Span<float> BoneLengths => _boneLengths.AsSpan(0, BoneCount);
    
    public Span<float> StartStiffness => _startStiffness.AsSpan(0, BoneCount);
    
    public Span<float> EndStiffness => _endStiffness.AsSpan(0, BoneCount);
    
    public Span<int> ParentIndexes => _boneParentIndexes.AsSpan(0, BoneCount);
    
    public int TerminalBoneCount => _terminalBoneIndexes.Count;

    public IReadOnlyList<int> TerminalBoneIndexes => _terminalBoneIndexes;

    public int EffectorCount => _effectors.Count;
    
    #region Public Methods
    
    /// <summary>
    /// Detaches each live bone handle and forgets effectors and terminals. Array capacity and old
    /// slot data stay, and SetBoneCount resets a slot when it is reused.
    /// </summary>
    public void Clear() {
        for (var i = 0; i < BoneCount; i++) {
            _bones[i].Remove();
        }

        BoneCount = 0;
        _effectors.Clear();
        _effectorsByBone.Clear();
        _terminalBoneIndexes.Clear();
    }

    public Bone GetBone(int index) {
        if (index < 0 || index >= BoneCount) throw new ArgumentOutOfRangeException(nameof(index));
        return _bones[index];
    }

    /// <summary>
    /// Grows without exact sizing, so capacity doubles when full, and returns the fresh handle in
    /// the new last slot.
    /// </summary>
    public Bone AddBone() {
        SetBoneCount(BoneCount + 1, exactSize: false);
        return _bones[BoneCount - 1];
    }

    public void RemoveLastBone() => RemoveBoneAt(BoneCount - 1);

    public void RemoveBoneAt(int index) => RemoveBone(_bones[index]);

    /// <summary>
    /// Removes in constant time by moving the last bone into the freed slot. Example: with 5 bones,
    /// removing index 1 leaves BoneCount at 4, copies slot 4's data into slot 1, clears slot 4 and
    /// renumbers the moved bone to Index 1.
    /// </summary>
    public void RemoveBone(Bone bone) {
        CheckBoneArgument(bone);

        // Drops any effector on this bone first, so the effector list and map hold no removed
        // bone.
        RemoveEffectorForBone(bone);

        BoneCount--;
        // BoneCount now equals the old last index; when the removed bone was the last one, its
        // slot is just left beyond the count.
        if (bone.Index != BoneCount) {
            RemoveBoneData(bone.Index);
            // This slot now holds the moved handle, which is given its new index.
            _bones[bone.Index].Index = bone.Index;
        }
            
        bone.Remove();
    }

    /// <summary>
    /// With exactSize the capacity becomes exactly count, which can also shrink the arrays;
    /// otherwise it only grows, to at least double. Example: capacity 4 and count 5 give capacity
    /// max(5, 8) = 8, and from capacity 0 a count of 1 gives 1.
    /// </summary>
    public void SetBoneCount(int count, bool exactSize = true) {
        if (exactSize) {
            if (BoneCapacity != count) SetBoneCapacity(count, exactSize: true);
        }
        else if (count > BoneCapacity) {
            SetBoneCapacity(MathX.Max(count, BoneCapacity * 2), exactSize: true);
        }

        // New slots start parentless (-1) and get a fresh Bone handle. A slot freed by Clear or
        // by removing the last bone still holds that bone's data, so it is reset too.
        for (var i = BoneCount; i < count; i++) {
            _boneParentIndexes[i] = -1;
            _bones[i] = new Bone(this, i);
            _constraints[i] = null;
            _startStiffness[i] = _endStiffness[i] = 0f;
            _bonePositions[i] = _initialBonePositions[i] = default;
            _boneForward[i] = _boneUp[i] = _initialBoneForward[i] = _initialBoneUp[i] = default;
            _boneRotations[i] = _initialBoneRotations[i] = default;
        }

        BoneCount = count;
    }

    public int GetChildBoneCount(int boneIndex) {
        CheckBoneIndex(boneIndex);
        return _childBones[boneIndex].ChildBoneCount;
    }

    /// <summary>
    /// childIndex is checked by ChildBoneList's indexer, not here.
    /// </summary>
    public int GetChildIndex(int boneIndex, int childIndex) {
        CheckBoneIndex(boneIndex);
        return _childBones[boneIndex][childIndex];
    }
    
    public BoneConstraint? GetConstraint(int boneIndex) {
        CheckBoneIndex(boneIndex);
        return _constraints[boneIndex];
    }
    
    /// <summary>
    /// The detached constraint's Bone becomes null.
    /// </summary>
    public void ClearConstraint(int boneIndex) {
        CheckBoneIndex(boneIndex);
        _constraints[boneIndex]?.Clear();
        _constraints[boneIndex] = null;
    }
    
    /// <summary>
    /// Replaces any constraint on the bone with a new one bound to it. Its per-bone data is set up
    /// only when Rebuild reaches ComputeConstraintData.
    /// </summary>
    public TConstraint SetConstraint<TConstraint>(int boneIndex) where TConstraint : BoneConstraint, new()
    {
        CheckBoneIndex(boneIndex);
        _constraints[boneIndex]?.Clear();
        var constraint = new TConstraint();
        constraint.Initialize(_bones[boneIndex]);
        _constraints[boneIndex] = constraint;
        return constraint;
    }
    
    #endregion

    #region Effectors

    private void CheckBoneIndex(int boneIndex) {
        if (boneIndex < 0 || boneIndex >= BoneCount) throw new ArgumentOutOfRangeException(nameof(boneIndex));
    }

    private void CheckBoneArgument(Bone? bone) {
        if (bone == null) throw new ArgumentNullException(nameof(bone), "Bone cannot be null");
        if (bone.Chain != this) throw new ArgumentException("Bone doesn't belong to this chain");
    }

    /// <summary>
    /// Throws if the bone is null, belongs to another chain or already has an effector. The new
    /// effector is appended unsorted, and RebuildSolvePlan sorts the list.
    /// </summary>
    public Effector AddEffector(Bone targetBone) {
        CheckBoneArgument(targetBone);
        if (_effectorsByBone.ContainsKey(targetBone)) throw new InvalidOperationException("Bone already has an effector");

        var effector = new Effector(targetBone);
        _effectors.Add(effector);
        _effectorsByBone.Add(targetBone, effector);
        return effector;
    }

    public Effector? TryGetEffector(Bone targetBone) {
        if (_effectorsByBone.TryGetValue(targetBone, out var effector)) return effector;
        return null;
    }

    /// <summary>
    /// Looks the bone up first, so an existing effector is returned where AddEffector would throw.
    /// </summary>
    public Effector GetEffectorOrAdd(Bone targetBone) {
        var effector = TryGetEffector(targetBone);
        if (effector != null) return effector;
        return AddEffector(targetBone);
    }

    public bool RemoveEffectorForBone(Bone targetBone) {
        var effector = TryGetEffector(targetBone);
        if (effector == null) return false;
        return RemoveEffector(effector);
    }

    /// <summary>
    /// Returns false when the effector was not in the list and leaves the map untouched. Phases
    /// refer to effectors by list position, so the solve plan must be rebuilt after a removal.
    /// </summary>
    public bool RemoveEffector(Effector effector) {
        if (effector is null) throw new ArgumentNullException(nameof(effector));
        if (effector.Chain != this) throw new ArgumentException("Effector belongs to a different chain");

        var removed = _effectors.Remove(effector);
        if (removed) _effectorsByBone.Remove(effector.TargetBone);
        return removed;
    }

    #endregion
    
    #region Rebuild
    
    /// <summary>
    /// Order matters here. The hierarchy step fills the child lists and terminals that lengths,
    /// roots, the solve plan and constraint data read. Global parameters must decide
    /// HasAnyStiffness before the optional parent-relative step.
    /// </summary>
    public void Rebuild() {
        RebuildHierarchy();
        RecomputeLengths();
        ComputeRootBones();
        ComputeInternalRotations();
        RebuildSolvePlan();
        ComputeConstraintData();
        ComputeGlobalParameters();
        if (HasAnyStiffness) ComputeParentRelativePositions();
    }

    /// <summary>
    /// Rebuilds child lists from parent indexes and checks them: bone 0 must have no parent, and
    /// every other bone must name an in-range parent other than itself. Children are added in index
    /// order, so a bone's first listed child has its lowest child index.
    /// </summary>
    private void RebuildHierarchy() {
        for (var i = 0; i < BoneCount; i++) {
            _childBones[i].Clear();
        }

        _terminalBoneIndexes.Clear();
        
        if (_boneParentIndexes[0] >= 0) throw new Exception("Root bone cannot have a parent!");

        for (var boneIndex = 1; boneIndex < BoneCount; boneIndex++) {
            var parentIndex = _boneParentIndexes[boneIndex];
            if (parentIndex < 0 || parentIndex >= BoneCount) throw new Exception($"Bone [{boneIndex}] has invalid parent. ParentIndex: {parentIndex}");
            if (parentIndex == boneIndex) throw new Exception($"Bone [{boneIndex}] has itself as a parent");
            
            _childBones[parentIndex].AddChildBoneIndex(boneIndex);
        }

        for (var boneIndex = 0; boneIndex < BoneCount; boneIndex++) {
            if (_childBones[boneIndex].IsTerminal) _terminalBoneIndexes.Add(boneIndex);
        }
    }

    /// <summary>
    /// Fills the lengths with -1, then walks up from each terminal and stops at a parent that is
    /// already measured, so shared ancestors are measured once. Example: initial positions (0,0,0),
    /// (0,1,0) and (0,3,0) in a line give lengths 0, 1 and 2.
    /// </summary>
    public void RecomputeLengths() {
        BoneLengths.Fill(-1f);
        foreach (var boneIndex in _terminalBoneIndexes) {
            ComputeBoneLengthRecursive(boneIndex);
        }
    }
    
    /// <summary>
    /// Reads initial positions, so they must be set before Rebuild.
    /// </summary>
    private void ComputeBoneLengthRecursive(int boneIndex) {
        if (boneIndex == 0) {
            _boneLengths[0] = 0f;
            return;
        }
        var parentIndex = _boneParentIndexes[boneIndex];
        var position = _initialBonePositions[boneIndex];
        var parentPosition = _initialBonePositions[parentIndex];
        _boneLengths[boneIndex] = MathX.Distance(in position, in parentPosition);
        
        if (_boneLengths[parentIndex] < 0) ComputeBoneLengthRecursive(parentIndex);
    }
    
    /// <summary>
    /// Sorts effectors by Priority, then builds a tree of phases from bone 0 and flattens it.
    /// List.Sort is not stable, so effectors of equal Priority have no guaranteed order.
    /// </summary>
    public void RebuildSolvePlan() {
        _effectors.Sort();

        var rootPhase = new SubBaseSolve();
        rootPhase.rootBoneIndex = 0;

        var effectorIndex = 0;
        BuildSubBasesRecursive(rootPhase, ref effectorIndex, null);
        // Effectors are consumed from bone 0 only while they descend from it, so a remainder means
        // an effector on a bone outside the tree rooted at 0.
        if(effectorIndex != EffectorCount) throw new Exception("Failed to process all effectors when processing from the root of the chain. Are there orphaned bones?");

        _solvePlan.Clear();
        BuildLinearSolvePlan(rootPhase);
    }

    /// <summary>
    /// Gives each parent the list of its children's constraints, then lets every constraint refresh
    /// its data from the rebuilt hierarchy.
    /// </summary>
    private void ComputeConstraintData() {
        Array.Clear(_forwardConstraints);
        for (int i = 0; i < BoneCount; i++) {
            var constraint = _constraints[i];
            if (constraint == null) continue;
            var parentIndex = _boneParentIndexes[i];
            if (parentIndex >= 0) _forwardConstraints[parentIndex].Add(constraint);
        }

        for (int i = 0; i < BoneCount; i++) {
            _constraints[i]?.Rebuild();
        }
    }

    /// <summary>
    /// Any start or end stiffness further than 0.000001 from zero turns on rotation tracking during
    /// solving and the parent-relative step of Rebuild.
    /// </summary>
    private void ComputeGlobalParameters() {
        HasAnyStiffness = false;
        for (int i = 0; i < BoneCount; i++) {
            if (!MathX.Approximately(_startStiffness[i], 0f, 0.000001f) || !MathX.Approximately(_endStiffness[i], 0f, 0.000001f)) {
                HasAnyStiffness = true;
                break;
            }
        }
    }

    /// <summary>
    /// After RebuildHierarchy succeeds, this finds only bone 0, since every other bone was required
    /// to have a valid parent.
    /// </summary>
    private void ComputeRootBones() {
        _rootBoneIndexes.Clear();
        for (int i = 0; i < BoneCount; i++) {
            if (_boneParentIndexes[i] < 0) _rootBoneIndexes.Add(i);
        }
    }
    
    private void ComputeForwardDirections(ReadOnlySpan<float3> positions, Span<float3> forwardDirs) {
        for (int i = 0; i < BoneCount; i++) {
            forwardDirs[i] = ComputeForwardDirection(i, positions);
        }
    }

    /// <summary>
    /// Flattens the phase tree in post-order. Each sub-base comes after all its nested phases, so
    /// their results are in place when it runs, and it is followed by backward solves for its side
    /// branches. ComputeMultiplier runs here, once the sub-base's phase count is final.
    /// </summary>
    private void BuildLinearSolvePlan(SolvePhase phase) {
        switch (phase) {
            case SubBaseSolve subPhase:
                // Recursively process nested phases first (post-order)
                foreach (var nestedPhase in subPhase.subPhases) BuildLinearSolvePlan(nestedPhase);
                subPhase.ComputeMultiplier();
                _solvePlan.Add(subPhase);
                foreach (var backwardStart in subPhase.backwardSolves) {
                    _solvePlan.Add(new BackwardSolve { startBoneIndex = backwardStart });
                }
                break;
            case EffectorSolve effectorPhase:
                _solvePlan.Add(effectorPhase);
                break;
            default:
                throw new NotImplementedException($"SolvePhase not implemented: {phase}");
        }
    }

    /// <summary>
    /// Builds the phase for the next effector and walks its bone up to root. At each bone on the
    /// way that has more than one child, it opens a nested sub-base there, places the current leaf
    /// inside it and gathers later effectors under that bone into it. The outermost leaf finally
    /// stops at root.
    /// </summary>
    private void BuildEffectorSolveRecursive(ref int effectorIndex, SubBaseSolve root) {
        var effectorPhase = new EffectorSolve { effectorIndex = effectorIndex };
        var bone = _effectors[effectorIndex].TargetBone.Index;
        var childBones = _childBones[bone];
        effectorPhase.isMidPoint = childBones.ChildBoneCount > 0;
        effectorIndex++;
        
        int? previousBone = null;
        var boneIndex = bone;
        ForwardSolvePhase leaf = effectorPhase;
        while (boneIndex != root.rootBoneIndex) {
            // A bone on the effector's path is placed by the forward walk, so it is not also
            // queued as one of root's backward solves.
            root.backwardSolves.Remove(boneIndex);
            childBones = _childBones[boneIndex];
            if (childBones.ChildBoneCount > 1) {
                var subPhase = new SubBaseSolve {
                    rootBoneIndex = boneIndex
                };
                leaf.stopAtRoot = subPhase;
                subPhase.subPhases.Add(leaf);
                leaf = subPhase;
                // previousBone is the child this walk came up from, and it is left out of the
                // nested sub-base's backward solves.
                BuildSubBasesRecursive(subPhase, ref effectorIndex, previousBone);
            }
            previousBone = boneIndex; 
            boneIndex = _boneParentIndexes[boneIndex];
        }

        leaf.stopAtRoot = root;
        root.subPhases.Add(leaf);
    }

    /// <summary>
    /// Queues every child of the sub-base's root, except the one already solved, for backward
    /// re-placement. It then consumes effectors in sorted order while their bones lie under that
    /// root. Children whose subtrees still hold unconsumed effectors are dropped from the queue, as
    /// a later phase places them.
    /// </summary>
    private void BuildSubBasesRecursive(SubBaseSolve root, ref int effectorIndex, int? alreadySolvedChildBoneIndex = null) {
        var childBones = _childBones[root.rootBoneIndex];
        for (int i = 0; i < childBones.ChildBoneCount; i++) {
            var childBoneIndex = childBones[i];
            if (alreadySolvedChildBoneIndex != childBoneIndex) {
                root.backwardSolves.Add(childBoneIndex);
            }
        }
        
        while (effectorIndex < EffectorCount) {
            var boneBelongsToThisRoot = _effectors[effectorIndex].TargetBone.Index;
            // Effectors are consumed in list order, so this stops at the first one outside the
            // subtree, even if later ones are inside it.
            if (!IsBoneDescendantOf(boneBelongsToThisRoot, root.rootBoneIndex)) break;
            BuildEffectorSolveRecursive(ref effectorIndex, root);
        }
        
        var minEffectorIndex = effectorIndex;
        bool HasChildOfEffector(int boneIndex) => HasAnyEffectors(boneIndex, minEffectorIndex);
        root.backwardSolves.RemoveWhere(HasChildOfEffector);
    }

    /// <summary>
    /// Walks up parents from boneIndex; a bone counts as its own descendant.
    /// </summary>
    private bool IsBoneDescendantOf(int boneIndex, int parentBoneIndex) {
        while (true) {
            if (boneIndex == parentBoneIndex) return true;
            boneIndex = _boneParentIndexes[boneIndex];
            if (boneIndex < 0) return false;
        }
    }
    
    /// <summary>
    /// True when this bone or any bone below it has an effector at or after minEffectorIndex in the
    /// sorted list.
    /// </summary>
    private bool HasAnyEffectors(int rootBoneIndex, int minEffectorIndex) {
        if (_effectorsByBone.TryGetValue(_bones[rootBoneIndex], out var effector)) {
            var effectorIndex = _effectors.IndexOf(effector);
            if (effectorIndex >= minEffectorIndex) return true;
        }
        
        var childBones = _childBones[rootBoneIndex];
        for (int i = 0; i < childBones.ChildBoneCount; i++) {
            if (HasAnyEffectors(childBones[i], minEffectorIndex)) return true;
        }
            
        return false;
    }
    
    #endregion
    
    /// <summary>
    /// Resizes every per-bone array together so they keep one shared capacity, and keeps the
    /// existing entries that fit.
    /// </summary>
    private void SetBoneCapacity(int count, bool exactSize = true) {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        this.EnsureCapacity(ref _bones, count, exactSize, preserveData: true);
        this.EnsureCapacity(ref _bonePositions, count, exactSize, preserveData: true);
        this.EnsureCapacity(ref _boneForward, count, exactSize, preserveData: true);
        this.EnsureCapacity(ref _boneUp, count, exactSize, preserveData: true);
        this.EnsureCapacity(ref _boneRotations, count, exactSize, preserveData: true);
        this.EnsureCapacity(ref _initialBonePositions, count, exactSize, preserveData: true);
        this.EnsureCapacity(ref _initialBoneRotations, count, exactSize, preserveData: true);
        this.EnsureCapacity(ref _initialBoneForward, count, exactSize, preserveData: true);
        this.EnsureCapacity(ref _initialBoneUp, count, exactSize, preserveData: true);
        this.EnsureCapacity(ref _initialInternalRotation, count, exactSize, preserveData: true);
        this.EnsureCapacity(ref _initialParentOffset, count, exactSize, preserveData: true);
        this.EnsureCapacity(ref _boneLengths, count, exactSize, preserveData: true);
        this.EnsureCapacity(ref _startStiffness, count, exactSize, preserveData: true);
        this.EnsureCapacity(ref _endStiffness, count, exactSize, preserveData: true);
        this.EnsureCapacity(ref _boneParentIndexes, count, exactSize, preserveData: true);
        this.EnsureCapacity(ref _childBones, count, exactSize, preserveData: true);
        this.EnsureCapacity(ref _constraints, count, exactSize, preserveData: true);
        this.EnsureCapacity(ref _forwardConstraints, count, exactSize, preserveData: true);
    }
    
    /// <summary>
    /// Moves the last slot's entry into removedIndex in every per-bone array, keeping them aligned.
    /// </summary>
    private void RemoveBoneData(int removedIndex) {
        this.RemoveElement(_bones, removedIndex);
        this.RemoveElement(_bonePositions, removedIndex);
        this.RemoveElement(_boneForward, removedIndex);
        this.RemoveElement(_boneUp, removedIndex);
        this.RemoveElement(_boneRotations, removedIndex);
        this.RemoveElement(_initialBonePositions, removedIndex);
        this.RemoveElement(_initialBoneRotations, removedIndex);
        this.RemoveElement(_initialBoneForward, removedIndex);
        this.RemoveElement(_initialBoneUp, removedIndex);
        this.RemoveElement(_initialInternalRotation, removedIndex);
        this.RemoveElement(_initialParentOffset, removedIndex);
        this.RemoveElement(_boneLengths, removedIndex);
        this.RemoveElement(_startStiffness, removedIndex);
        this.RemoveElement(_endStiffness, removedIndex);
        this.RemoveElement(_boneParentIndexes, removedIndex);
        this.RemoveElement(_childBones, removedIndex);
        this.RemoveElement(_constraints, removedIndex);
        this.RemoveElement(_forwardConstraints, removedIndex);
    }

    /// <summary>
    /// Relies on BoneCount having been decremented already, so it indexes the old last slot, which
    /// is then cleared.
    /// </summary>
    private void RemoveElement<T>(T[] array, int removedIndex) {
        array[removedIndex] = array[BoneCount];
        array[BoneCount] = default;
    }

    /// <summary>
    /// With preserveData the old contents that fit are copied.
    /// </summary>
    private void EnsureCapacity<T>(ref T[]? array, int capacity, bool exactSize, bool preserveData) {
        var currentCapacity = array?.Length ?? 0;
        // With exactSize any difference in size reallocates, downward too; without it only a
        // too-small array is replaced.
        if (exactSize && currentCapacity == capacity) return;
        if (!exactSize && currentCapacity >= capacity) return;
        var oldArray = array;
        array = new T[capacity];
        if (preserveData && oldArray != null) Array.Copy(oldArray, array, Math.Min(oldArray.Length, capacity));
    }

    /// <summary>
    /// Copies only the first BoneCount entries of the initial pose over the current pose.
    /// </summary>
    public void ResetToInitialPose() {
        InitialPositions.CopyTo(Positions);
        InitialFowardDirs.CopyTo(ForwardDirs);
        InitialUpDirs.CopyTo(UpDirs);
        InitialRotations.CopyTo(Rotations);
    }

    /// <summary>
    /// Forward comes from positions, up is carried over from the previous frame through the ref
    /// values, and the rotation is then built from both.
    /// </summary>
    private void IncrementallyComputeBoneRotation(int boneIndex, int fromBoneIndex, ref float3 lastForward, ref float3 up, ref float3 baseUp) {
        _boneForward[boneIndex] = ComputeForwardDirection(boneIndex, Positions);
        _boneUp[boneIndex] = TransferBoneUpRotation(boneIndex, ref lastForward, ref up, ref baseUp);
        ComputeRotationFromDirections(boneIndex);
    }

    /// <summary>
    /// The look rotation of forward and up is multiplied on the right by the bone's initial
    /// internal rotation.
    /// </summary>
    private void ComputeRotationFromDirections(int boneIndex) =>
        _boneRotations[boneIndex] = floatQ.LookRotation(in _boneForward[boneIndex], in _boneUp[boneIndex]) * _initialInternalRotation[boneIndex];
    
    #region Solving

    /// <summary>
    /// A count of 0 runs no pass, and a count of 1 skips the progress step by passing 1 directly.
    /// </summary>
    public void Solve(int maxIterations) {
        // Progress runs from 0 to 1 across the iterations. Example: 5 iterations give 0, 0.25,
        // 0.5, 0.75, 1. A single iteration runs at 1, as the last of several does.
        float progressIncrement = 1f / (maxIterations - 1);
        for (int i = 0; i < maxIterations; i++) {
            FullSolvePass(maxIterations == 1 ? 1f : MathX.Clamp01(i * progressIncrement));
        }
    }

    /// <summary>
    /// The forward pass may move root bones toward the effectors. The roots are then put back at
    /// their initial position and rotation, so the backward pass rebuilds everything outward from a
    /// fixed base.
    /// </summary>
    public void FullSolvePass(float solveProgressLerp) {
        SolveForward(solveProgressLerp);
        
        //backsolve from the root to terminals
        foreach (var rootBoneIndex in _rootBoneIndexes) {
            _bonePositions[rootBoneIndex] = _initialBonePositions[rootBoneIndex];
            _boneRotations[rootBoneIndex] = _initialBoneRotations[rootBoneIndex];
        }
            
        foreach (var rootBoneIndex in _rootBoneIndexes) {
            SolveBackward(rootBoneIndex, solveProgressLerp);
        }
    }

    /// <summary>
    /// Runs the flattened plan in order, with backward phases mixed in so a side branch is
    /// re-placed right after its sub-base's forward step.
    /// </summary>
    public void SolveForward(float solveProgressLerp) {
        //solve from terminals to root
        foreach (var phase in _solvePlan) {
            switch (phase) {
                case EffectorSolve effectorPhase:
                    SolveForward(effectorPhase, solveProgressLerp);
                    break;
                case SubBaseSolve subBasePhase:
                    SolveForward(subBasePhase, solveProgressLerp);
                    break;
                case BackwardSolve backwardPhase:
                    SolveBackward(backwardPhase.startBoneIndex, solveProgressLerp);
                    break;
                default:
                    throw new NotImplementedException($"Unsupported phase type: {phase}");
            }
        }
    }

    /// <summary>
    /// Pins the effector's bone to the target position and rotation, then walks toward the sub-base
    /// where this phase stops. When the bone has children, it re-places them from the bone's new
    /// position.
    /// </summary>
    public void SolveForward(EffectorSolve effectorPhase, float solveProgressLerp) {
        var effector = _effectors[effectorPhase.effectorIndex];
        var bone = effector.TargetBone.Index;
        _bonePositions[bone] = effector.TargetPosition;
        _boneRotations[bone] = effector.TargetRotation;
        
        // Directions are only tracked when stiffness is in use.
        if(ComputeRotationsDuringSolve) ComputeDirectionsFromRotation(bone);

        SolveForward(bone, effectorPhase.stopAtRoot, solveProgressLerp);
        
        if (effectorPhase.isMidPoint) {
            SolveBackward(bone, solveProgressLerp);
        }
    }
    
    /// <summary>
    /// Places the branch bone at the average of what its sub-phases gathered, then continues the
    /// forward walk from it.
    /// </summary>
    public void SolveForward(SubBaseSolve subBasePhase, float solveProgressLerp) {
        subBasePhase.FinalizeSubBase(ref _bonePositions[subBasePhase.rootBoneIndex]);
        SolveForward(subBasePhase.rootBoneIndex, subBasePhase.stopAtRoot, solveProgressLerp);
    }
    
    /// <summary>
    /// A null stopAtBone becomes -1 for the index-based walk.
    /// </summary>
    public void SolveForward(Bone fromBone, Bone? stopAtBone = null, float solveProgressLerp = 1f) {
        CheckBoneArgument(fromBone);
        if (stopAtBone != null) CheckBoneArgument(stopAtBone);
        SolveForward(fromBone.Index, stopAtBone?.Index ?? -1, solveProgressLerp);
    }
    
    public void SolveBackward(Bone bone, float solveProgressLerp = 1f) {
        CheckBoneArgument(bone);
        SolveBackward(bone.Index, solveProgressLerp);
    }
    
    /// <summary>
    /// The start position is copied into a local first, so the value passed by in stays the same
    /// even if the recursion writes to that array slot.
    /// </summary>
    public void SolveBackward(int startBoneIndex, float solveProgressLerp = 1f) {
        if (startBoneIndex < 0 || startBoneIndex >= BoneCount) throw new ArgumentOutOfRangeException(nameof(startBoneIndex));
        var position = _bonePositions[startBoneIndex];
        SolveBackwardRecursive(startBoneIndex, in position, solveProgressLerp);
    }
    
    #endregion
    
    /// <summary>
    /// Measures the straight-line distance from the first bone's current position to the target and
    /// passes it on; the bone list must not be empty.
    /// </summary>
    public static void PreBendChain(List<Bone> bones, List<float> bendWeights, float3 targetEndBonePos, float3 preBendDirection) {
        var distance = MathX.Distance(in bones[0].Position, in targetEndBonePos);
        PreBendChain(bones, bendWeights, distance, preBendDirection);
    }
}
