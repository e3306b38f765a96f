/*
 * Factory contract for building a skin's attachments by kind; only region and mesh attachments
 * receive a path, and the others receive just a name.
 */
namespace Spine {
public interface AttachmentLoader {
	RegionAttachment NewRegionAttachment (Skin skin, string name, string path);
	MeshAttachment NewMeshAttachment (Skin skin, string name, string path);
	BoundingBoxAttachment NewBoundingBoxAttachment (Skin skin, string name);
	PathAttachment NewPathAttachment (Skin skin, string name);
	PointAttachment NewPointAttachment (Skin skin, string name);
	ClippingAttachment NewClippingAttachment (Skin skin, string name);
}
}
