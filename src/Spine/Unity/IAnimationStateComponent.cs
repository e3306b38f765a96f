/*
 * Small accessor interfaces that let components expose their animation state, skeleton data asset,
 * skeleton component or renderer.
 */
namespace Spine.Unity {
public interface IAnimationStateComponent {
	AnimationState AnimationState { get; }
}

public interface IHasSkeletonDataAsset {
	SkeletonDataAsset SkeletonDataAsset { get; }
}

public interface IHasSkeletonComponent {
	ISkeletonComponent SkeletonComponent { get; }
}

public interface IHasSkeletonRenderer {
	SkeletonRenderer SkeletonRenderer { get; }
}
}
