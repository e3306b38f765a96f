namespace Spine.Unity {
public delegate void UpdateBonesDelegate (ISkeletonAnimation animated);
/// <summary>
/// The three events fire in a fixed order each update. UpdateLocal comes after animation but before
/// world transforms, so local bone edits made there affect the pose. UpdateWorld and UpdateComplete
/// come after, once world values are already computed.
/// </summary>
public interface ISkeletonAnimation {
	/// <summary>
	/// Occurs after the <see cref="Skeleton"/> and its <see cref="AnimationState"/> are applied,
	/// but before <see cref="Skeleton.UpdateWorldTransform()"/> has been called.
	/// <para/>This allows you to set/modify bone Locals after animation has been applied.</summary>
	event UpdateBonesDelegate UpdateLocal;

	/// <summary>
	/// Occurs after both the <see cref="Skeleton"/> and its <see cref="AnimationState"/>, and <see cref="Skeleton.UpdateWorldTransform()"/>
	/// have been applied.
	/// <para/>This allows you to make modifications based on the current Pose.</summary>
	event UpdateBonesDelegate UpdateWorld;

	/// <summary>
	/// Occurs after the <see cref="Skeleton"/> and its <see cref="AnimationState"/> are applied and after <see cref="Skeleton.UpdateWorldTransform()"/>.
	/// <para/>This allows you to make additional modifications to the Skeleton or its <see cref="ExposedList{T}"/> after all deform,
	/// skinning, Attachment space modifications and drawing have occurred. A good usage example is to correct any interplaying,
	/// unwanted Bone transform values that have been caused by animation.
	/// Another great way to use it is to add a custom, non-spine system of dynamic overrides (non Skin-based, non-animations)
	/// to your Skeleton after Spine-related mechanics are done.</summary>
	event UpdateBonesDelegate UpdateComplete;

	Skeleton Skeleton { get; }
}
}
