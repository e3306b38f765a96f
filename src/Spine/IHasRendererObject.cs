namespace Spine {
/// <summary>
/// Base interface to items rendered by a SkeletonRenderer.
/// </summary>
public interface IHasRendererObject {
	/// <summary>
	/// Holds the engine object, such as a material or texture, that is used to draw this item.
	/// </summary>
	object RendererObject { get; set; }
}
}
