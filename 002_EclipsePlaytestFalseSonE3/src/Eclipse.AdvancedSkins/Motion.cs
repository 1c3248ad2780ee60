using System.Collections.Generic;

namespace Eclipse.AdvancedSkins
{
    public enum MotionBlend
    {
        /// <summary>Moves the pose toward the weighted mix of the samples by their summed weight, at most 1.</summary>
        Weighted,
        /// <summary>Replaces the pose with the mix of the samples.</summary>
        SetAbsolute
    }

    public sealed class WeightedMotion
    {
        public MotionClip Clip { get; set; }
        /// <summary>Normalized: 1 is one whole clip.</summary>
        public double Time { get; set; }
        public float Weight { get; set; }
        public string Token { get; set; }
        public bool KnownEntry { get; set; }
    }

    /// <summary>One group's motion, laid on the pose by ascending Priority.</summary>
    public sealed class MotionLayer
    {
        public string Group { get; set; }
        public int Priority { get; set; }
        public MotionBlend Blend { get; set; }
        public WeightedMotion[] Samples { get; set; }
    }

    /// <summary>A layer offered for its group; the highest SourceRank of a group is kept.</summary>
    public sealed class NativeMotionCandidate
    {
        public int SourceLayer { get; set; }
        public int SourceRank { get; set; }
        public MotionLayer Motion { get; set; }
    }

    /// <summary>Adds candidates of its own after the native animator's have been read.</summary>
    public interface ISkinMotionSource
    {
        void Observe(List<NativeMotionCandidate> candidates, HashSet<string> replaced);
    }

    /// <summary>Sets the clip times of the composed layers before they pose the bones.</summary>
    public interface ISkinMotionTiming
    {
        void Retime(MotionLayer[] composed, IEnumerable<NativeMotionCandidate> observed);
    }
}
