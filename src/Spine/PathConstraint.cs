/*
 * Modes that set how a path constraint positions, spaces and rotates its bones.
 */
namespace Spine {
public enum PositionMode {
	Fixed, Percent
}

public enum SpacingMode {
	Length, Fixed, Percent
}

public enum RotateMode {
	Tangent, Chain, ChainScale
}
}
