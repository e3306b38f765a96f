/*
 * Contract for something that is updated repeatedly and can report whether it is currently active.
 */
namespace Spine {
public interface IUpdatable {
	void Update ();
	bool Active { get; }
}
}
