/*
 * Texture sampling filters, including mipmap variants, and edge wrap modes.
 */
namespace Spine {
public enum TextureFilter {
	Nearest, Linear, MipMap, MipMapNearestNearest, MipMapLinearNearest, MipMapNearestLinear, MipMapLinearLinear
}

public enum TextureWrap {
	MirroredRepeat, ClampToEdge, Repeat
}
}
