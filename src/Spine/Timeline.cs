/*
 * Contract for animation timelines: Apply poses a skeleton between lastTime and time, collects the
 * events that fire, and weights the result by alpha, combining it according to MixBlend and
 * MixDirection. PropertyId identifies the animated property, and bone and slot timelines expose
 * their target index.
 */
namespace Spine {
public enum MixBlend {
	Setup, First, Replace, Add
}

public enum MixDirection {
	In, Out
}

internal enum TimelineType {
	Rotate, Translate, Scale, Shear,
	Attachment, Color, Deform,
	Event, DrawOrder,
	IkConstraint, TransformConstraint,
	PathConstraintPosition, PathConstraintSpacing, PathConstraintMix,
	TwoColor
}

public interface Timeline {
	void Apply (Skeleton skeleton, float lastTime, float time, ExposedList<Event> events, float alpha, MixBlend blend, MixDirection direction);

	int PropertyId { get; }
}

public interface IBoneTimeline {
	int BoneIndex { get; }
}

public interface ISlotTimeline {
	int SlotIndex { get; }
}
}
