// Spine stand-in: skeleton data (bones, slots, skins, animations with their durations) and the live
// skeleton built from it. Bones hold positions only; nothing is posed by timelines or drawn.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Spine {
    /// <summary>A list whose backing array is public; Count entries of Items are in use.</summary>
    public class ExposedList<T> : IEnumerable<T> {
        public T[] Items;
        public int Count;
        public ExposedList() : this(4) { }
        public ExposedList(int capacity) { Items = new T[Math.Max(1, capacity)]; }
        public T this[int index] {
            get { if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index)); return Items[index]; }
            set { if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index)); Items[index] = value; }
        }
        public void Add(T item) {
            if (Count == Items.Length) Array.Resize(ref Items, Count * 2);
            Items[Count++] = item;
        }
        public void Clear() { Array.Clear(Items, 0, Items.Length); Count = 0; }
        /// <summary>Sets Count, growing the array (new entries are default) or clearing the dropped ones.</summary>
        public ExposedList<T> Resize(int newSize) {
            if (newSize > Items.Length) Array.Resize(ref Items, Math.Max(newSize, Items.Length * 2));
            if (newSize < Count) Array.Clear(Items, newSize, Count - newSize);
            Count = newSize;
            return this;
        }
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < Count; i++) yield return Items[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BoneData {
        internal float x, y;
        public int Index { get; }
        public string Name { get; }
        public BoneData Parent { get; }
        /// <summary>Setup position relative to the parent, already scaled.</summary>
        public float X { get => x; set => x = value; }
        public float Y { get => y; set => y = value; }
        public BoneData(int index, string name, BoneData parent) { Index = index; Name = name; Parent = parent; }
        public override string ToString() => Name;
    }

    public class SlotData {
        public int Index { get; }
        public string Name { get; }
        public BoneData BoneData { get; }
        public string AttachmentName { get; set; }
        public SlotData(int index, string name, BoneData boneData) { Index = index; Name = name; BoneData = boneData; }
        public override string ToString() => Name;
    }

    public class Skin {
        public string Name { get; }
        public Skin(string name) { Name = name ?? throw new ArgumentNullException(nameof(name)); }
        public override string ToString() => Name;
    }

    public class Animation {
        public string Name { get; }
        /// <summary>The time of the last key of any timeline, in seconds.</summary>
        public float Duration { get; set; }
        public Animation(string name, float duration) { Name = name ?? throw new ArgumentNullException(nameof(name)); Duration = duration; }
        public override string ToString() => Name;
    }

    public class Event {
        public float Time { get; }
        public string Name { get; }
        public Event(float time, string name) { Time = time; Name = name; }
        public override string ToString() => Name;
    }

    public class SkeletonData {
        public string Name { get; set; }
        public ExposedList<BoneData> Bones { get; } = new ExposedList<BoneData>();
        public ExposedList<SlotData> Slots { get; } = new ExposedList<SlotData>();
        public ExposedList<Skin> Skins { get; } = new ExposedList<Skin>();
        public Skin DefaultSkin { get; set; }
        public ExposedList<Animation> Animations { get; } = new ExposedList<Animation>();
        public BoneData FindBone(string boneName) => Find(Bones, b => b.Name == boneName);
        public Skin FindSkin(string skinName) => Find(Skins, s => s.Name == skinName);
        public Animation FindAnimation(string animationName) => Find(Animations, a => a.Name == animationName);
        static T Find<T>(ExposedList<T> list, Func<T, bool> match) where T : class {
            for (int i = 0; i < list.Count; i++) if (match(list.Items[i])) return list.Items[i];
            return null;
        }
        public override string ToString() => Name ?? base.ToString();
    }

    public class Bone {
        public BoneData Data { get; }
        public Skeleton Skeleton { get; }
        public Bone Parent { get; }
        public float X { get; set; }
        public float Y { get; set; }
        /// <summary>Position in skeleton space, set by Skeleton.UpdateWorldTransform (translation only).</summary>
        public float WorldX { get; internal set; }
        public float WorldY { get; internal set; }
        public Bone(BoneData data, Skeleton skeleton, Bone parent) { Data = data; Skeleton = skeleton; Parent = parent; SetToSetupPose(); }
        public void SetToSetupPose() { X = Data.X; Y = Data.Y; }
        public override string ToString() => Data.Name;
    }

    public class Skeleton {
        internal SkeletonData data;
        public SkeletonData Data => data;
        public ExposedList<Bone> Bones { get; } = new ExposedList<Bone>();
        /// <summary>Null means the data's default skin.</summary>
        public Skin Skin { get; set; }

        /// <summary>
        /// Builds only the bones, each linked to the parent built just before it, so a parent must
        /// come before its children in data.Bones; Spine's Skeleton also builds slots, draw order
        /// and constraints here.
        /// </summary>
        public Skeleton(SkeletonData data) {
            this.data = data ?? throw new ArgumentNullException(nameof(data));
            foreach (BoneData bd in data.Bones)
                Bones.Add(new Bone(bd, this, bd.Parent == null ? null : Bones.Items[bd.Parent.Index]));
        }

        public Bone FindBone(string boneName) {
            for (int i = 0; i < Bones.Count; i++) if (Bones.Items[i].Data.Name == boneName) return Bones.Items[i];
            return null;
        }
        public void SetSkin(string skinName) {
            Skin skin = data.FindSkin(skinName);
            if (skin == null) throw new ArgumentException("Skin not found: " + skinName, nameof(skinName));
            SetSkin(skin);
        }
        /// <summary>
        /// Only stores the skin, so a null newSkin leaves the skin as null; Spine's SetSkin also
        /// sets each slot's attachment from the new skin.
        /// </summary>
        public void SetSkin(Skin newSkin) => Skin = newSkin;
        public void SetToSetupPose() { SetBonesToSetupPose(); SetSlotsToSetupPose(); }
        public void SetBonesToSetupPose() { foreach (Bone b in Bones) b.SetToSetupPose(); }
        /// <summary>Slots carry nothing here (no attachments are drawn).</summary>
        public void SetSlotsToSetupPose() { }
        /// <summary>Parents come before their children, so one pass sets every world position.</summary>
        public void UpdateWorldTransform() {
            // The world position is the parent's world position plus the local X and Y. Spine also
            // applies each parent's rotation, scale and shear. For example, a parent at world (10,
            // 0) rotated 90 degrees with a child at local (5, 0) gives (15, 0) here, while Spine
            // gives (10, 5).
            foreach (Bone b in Bones) {
                b.WorldX = (b.Parent == null ? 0 : b.Parent.WorldX) + b.X;
                b.WorldY = (b.Parent == null ? 0 : b.Parent.WorldY) + b.Y;
            }
        }
        public override string ToString() => data.Name ?? base.ToString();
    }

    // Attachment kinds, named by AttachmentLoader; skins keep no attachments in this stand-in.
    public abstract class Attachment {
        public string Name { get; }
        protected Attachment(string name) { Name = name ?? throw new ArgumentNullException(nameof(name)); }
        public override string ToString() => Name;
    }
    public class RegionAttachment : Attachment { public RegionAttachment(string name) : base(name) { } }
    public class MeshAttachment : Attachment { public MeshAttachment(string name) : base(name) { } }
    public class BoundingBoxAttachment : Attachment { public BoundingBoxAttachment(string name) : base(name) { } }
    public class PathAttachment : Attachment { public PathAttachment(string name) : base(name) { } }
    public class PointAttachment : Attachment { public PointAttachment(string name) : base(name) { } }
    public class ClippingAttachment : Attachment { public ClippingAttachment(string name) : base(name) { } }
}
