// Spine stand-in: the skeleton components. SkeletonRenderer builds the skeleton from its data asset,
// SkeletonAnimation adds the animation state and advances it each frame; nothing is drawn.
using System;
using UnityEngine;

namespace Spine.Unity {
    public class SkeletonRenderer : MonoBehaviour, ISkeletonComponent, IHasSkeletonDataAsset {
        public SkeletonDataAsset skeletonDataAsset;
        public string initialSkinName;
        [NonSerialized] public Skeleton skeleton;
        [NonSerialized] public bool valid;

        public SkeletonDataAsset SkeletonDataAsset => skeletonDataAsset;
        public Skeleton Skeleton { get { Initialize(false); return skeleton; } }

        public virtual void Awake() => Initialize(false);

        /// <summary>Builds the skeleton (with initialSkinName when the data has it) unless it is built already
        /// and overwrite is false. The object gets a MeshRenderer with the atlas material, as the runtime's has.</summary>
        public virtual void Initialize(bool overwrite) {
            if (valid && !overwrite) return;
            valid = false;
            skeleton = null;
            SkeletonData data = skeletonDataAsset == null ? null : skeletonDataAsset.GetSkeletonData(false);
            if (data == null) return;
            skeleton = new Skeleton(data);
            if (!string.IsNullOrEmpty(initialSkinName) && initialSkinName != "default") {
                Skin skin = data.FindSkin(initialSkinName);
                if (skin != null) skeleton.SetSkin(skin);
            }
            skeleton.SetToSetupPose();
            skeleton.UpdateWorldTransform();
            valid = true;
            MeshRenderer mr = GetComponent<MeshRenderer>();
            if (mr == null) mr = gameObject.AddComponent<MeshRenderer>();
            if (mr.sharedMaterial == null && skeletonDataAsset.atlasAssets != null && skeletonDataAsset.atlasAssets.Length > 0 && skeletonDataAsset.atlasAssets[0] != null)
                mr.sharedMaterial = skeletonDataAsset.atlasAssets[0].PrimaryMaterial;
        }

        /// <summary>Back to the setup pose.</summary>
        public virtual void ClearState() {
            if (skeleton == null) return;
            skeleton.SetToSetupPose();
            skeleton.UpdateWorldTransform();
        }

        /// <summary>The runtime builds the mesh here; there is nothing to draw.</summary>
        public virtual void LateUpdate() { }
    }

    public class SkeletonAnimation : SkeletonRenderer, ISkeletonAnimation, IAnimationStateComponent {
        /// <summary>Whether the start animation (AnimationName) loops; SetAnimation calls are not affected.</summary>
        public bool loop;
        public float timeScale = 1f;
        [SerializeField] protected string _animationName;
        [NonSerialized] public Spine.AnimationState state;

        public event UpdateBonesDelegate UpdateLocal, UpdateWorld, UpdateComplete;

        public Spine.AnimationState AnimationState { get { Initialize(false); return state; } }

        /// <summary>Track 0's animation. Setting it plays the animation on track 0 with the current loop flag,
        /// unless track 0 already plays it with that flag; an empty name clears track 0, an unknown one does nothing.</summary>
        public string AnimationName {
            get {
                if (!valid) return _animationName;
                TrackEntry entry = state.GetCurrent(0);
                return entry == null ? null : entry.Animation.Name;
            }
            set {
                Initialize(false);
                if (!valid) { _animationName = value; return; }
                TrackEntry entry = state.GetCurrent(0);
                if (entry != null && entry.Animation.Name == value && entry.Loop == loop) return;
                _animationName = value;
                if (string.IsNullOrEmpty(value)) { state.ClearTrack(0); return; }
                Animation animation = skeleton.Data.FindAnimation(value);
                if (animation != null) state.SetAnimation(0, animation, loop);
            }
        }

        /// <summary>A new GameObject with an initialised SkeletonAnimation; null when the data cannot be read.</summary>
        public static SkeletonAnimation NewSkeletonAnimationGameObject(SkeletonDataAsset skeletonDataAsset) {
            var go = new GameObject("New Spine GameObject");
            SkeletonAnimation sa = go.AddComponent<SkeletonAnimation>();
            sa.skeletonDataAsset = skeletonDataAsset;
            sa.Initialize(false);
            if (sa.valid) return sa;
            Destroy(go);
            return null;
        }

        /// <summary>Also makes a new animation state (handlers on the old one stay there) and starts
        /// AnimationName on track 0 when it is set.</summary>
        public override void Initialize(bool overwrite) {
            if (valid && !overwrite) return;
            state = null;
            base.Initialize(overwrite);
            if (!valid) return;
            state = new Spine.AnimationState(skeleton.Data);
            if (!string.IsNullOrEmpty(_animationName)) {
                Animation animation = skeleton.Data.FindAnimation(_animationName);
                if (animation != null) state.SetAnimation(0, animation, loop);
            }
        }

        /// <summary>Empties every track (their entries end) and resets the pose.</summary>
        public override void ClearState() {
            state?.ClearTracks();
            base.ClearState();
        }

        public virtual void Update() => Update(Time.deltaTime);

        /// <summary>Advances the state by deltaTime * timeScale; track events fire here.</summary>
        public virtual void Update(float deltaTime) {
            if (!valid || state == null) return;
            state.Update(deltaTime * timeScale);
            UpdateLocal?.Invoke(this);
            skeleton.UpdateWorldTransform();
            UpdateWorld?.Invoke(this);
            UpdateComplete?.Invoke(this);
        }
    }

    /// <summary>The UI variant; the game only declares a field of this type.</summary>
    public class SkeletonGraphic : MonoBehaviour { }

    public class MeshGenerator { }

    public static class SkeletonExtensions {
        /// <summary>The bone's skeleton-space position taken through the skeleton object's transform.</summary>
        public static Vector3 GetWorldPosition(this Bone bone, Transform spineGameObjectTransform) =>
            spineGameObjectTransform.TransformPoint(new Vector3(bone.WorldX, bone.WorldY, 0f));
    }
}
