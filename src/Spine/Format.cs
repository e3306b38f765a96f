/*
 * Texture pixel formats, from single-channel alpha up to 32-bit RGBA.
 */
namespace Spine {
public enum Format {
	Alpha, Intensity, LuminanceAlpha, RGB565, RGBA4444, RGB888, RGBA8888
}
}
