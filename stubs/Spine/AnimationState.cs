// Spine stand-in: the animation state. Each track has a current entry and a queue; Update advances
// the track times and fires Start, Complete and End as they pass. No pose is applied.
using System;

namespace Spine {
    public class AnimationState {
        public delegate void TrackEntryDelegate(TrackEntry trackEntry);
        public event TrackEntryDelegate Start, End, Complete;

        readonly SkeletonData data;
        readonly ExposedList<TrackEntry> tracks = new ExposedList<TrackEntry>();
        public float TimeScale { get; set; } = 1f;
        /// <summary>The current entry of each track, null where a track is empty.</summary>
        public ExposedList<TrackEntry> Tracks => tracks;

        public AnimationState(SkeletonData data) { this.data = data ?? throw new ArgumentNullException(nameof(data)); }

        public TrackEntry GetCurrent(int trackIndex) => trackIndex >= 0 && trackIndex < tracks.Count ? tracks.Items[trackIndex] : null;

        /// <summary>Replaces the track's entry and queue; the old entry ends and the new one starts at once.</summary>
        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop) => SetAnimation(trackIndex, Find(animationName), loop);
        public TrackEntry SetAnimation(int trackIndex, Animation animation, bool loop) {
            if (animation == null) throw new ArgumentNullException(nameof(animation));
            var entry = new TrackEntry(trackIndex, animation, loop);
            SetCurrent(trackIndex, entry);
            return entry;
        }

        /// <summary>Queues after the track's last entry: with a delay of 0 or less it starts when that entry
        /// completes its animation, otherwise that many seconds after that entry started.</summary>
        public TrackEntry AddAnimation(int trackIndex, string animationName, bool loop, float delay) {
            Animation animation = Find(animationName);
            TrackEntry last = GetCurrent(trackIndex);
            if (last == null) return SetAnimation(trackIndex, animation, loop);
            while (last.next != null) last = last.next;
            var entry = new TrackEntry(trackIndex, animation, loop);
            entry.Delay = delay > 0 ? delay : Math.Max(0, CompletionTime(last) + delay);
            last.next = entry;
            return entry;
        }

        public void ClearTrack(int trackIndex) {
            TrackEntry current = GetCurrent(trackIndex);
            if (current == null) return;
            tracks.Items[trackIndex] = null;
            current.next = null;
            FireEnd(current);
        }

        public void ClearTracks() {
            for (int i = 0; i < tracks.Count; i++) ClearTrack(i);
            tracks.Clear();
        }

        /// <summary>Advances every track by delta (scaled by the state's and each entry's TimeScale).
        /// Event handlers may set or clear tracks; an entry replaced by a handler is left alone.</summary>
        public void Update(float delta) {
            delta *= TimeScale;
            for (int i = 0; i < tracks.Count; i++) {
                TrackEntry e = tracks.Items[i];
                float dt = delta;
                while (e != null) {
                    float before = e.TrackTime, after = before + dt * e.TimeScale;
                    e.TrackTime = after;
                    if (Completes(e, before, after)) {
                        FireComplete(e);
                        if (GetCurrent(i) != e) break;
                    }
                    TrackEntry next = e.next;
                    if (next == null || after < next.Delay) break;
                    dt = e.TimeScale == 0 ? 0 : (after - Math.Max(next.Delay, before)) / e.TimeScale;
                    e.next = null;
                    SetCurrent(i, next);
                    if (GetCurrent(i) != next) break;
                    e = next;
                }
            }
        }

        Animation Find(string animationName) =>
            data.FindAnimation(animationName) ?? throw new ArgumentException("Animation not found: " + animationName, nameof(animationName));

        void SetCurrent(int index, TrackEntry entry) {
            if (index >= tracks.Count) tracks.Resize(index + 1);
            TrackEntry old = tracks.Items[index];
            tracks.Items[index] = entry;
            if (old != null) { old.next = null; FireEnd(old); }
            if (tracks.Items[index] == entry) FireStart(entry);
        }

        /// <summary>The track time at which the entry next completes its animation.</summary>
        static float CompletionTime(TrackEntry e) {
            float d = e.Animation.Duration;
            if (d <= 0) return e.TrackTime;
            return e.Loop ? d * ((float)Math.Floor(e.TrackTime / d) + 1) : Math.Max(d, e.TrackTime);
        }

        /// <summary>A looping entry completes each time its time passes a multiple of the duration, another
        /// one once, when it reaches the end.</summary>
        static bool Completes(TrackEntry e, float before, float after) {
            if (after <= before) return false;
            float d = e.Animation.Duration;
            if (e.Loop) return d <= 0 || Math.Floor(after / d) > Math.Floor(before / d);
            return after >= d && (before < d || before == 0);
        }

        void FireStart(TrackEntry e) { e.OnStart(); Start?.Invoke(e); }
        void FireEnd(TrackEntry e) { e.OnEnd(); End?.Invoke(e); }
        void FireComplete(TrackEntry e) { e.OnComplete(); Complete?.Invoke(e); }
    }

    public class TrackEntry {
        internal TrackEntry next;
        public event AnimationState.TrackEntryDelegate Start, End, Complete;
        public int TrackIndex { get; }
        public Animation Animation { get; }
        public bool Loop { get; set; }
        public float TimeScale { get; set; } = 1f;
        /// <summary>For a queued entry: the previous entry's track time at which this one starts.</summary>
        public float Delay { get; set; }
        /// <summary>Seconds since the entry started (not wrapped).</summary>
        public float TrackTime { get; set; }
        public TrackEntry Next => next;
        /// <summary>The time within the animation: wrapped when looping, held at the end otherwise.</summary>
        public float AnimationTime {
            get {
                float d = Animation.Duration;
                if (Loop) return d > 0 ? TrackTime % d : 0;
                return Math.Min(TrackTime, d);
            }
        }

        internal TrackEntry(int trackIndex, Animation animation, bool loop) { TrackIndex = trackIndex; Animation = animation; Loop = loop; }
        internal void OnStart() => Start?.Invoke(this);
        internal void OnEnd() => End?.Invoke(this);
        internal void OnComplete() => Complete?.Invoke(this);
        public override string ToString() => Animation.Name;
    }
}
