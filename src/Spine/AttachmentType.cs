/*
 * Kinds of Spine attachment, with linked meshes listed apart from meshes.
 */
namespace Spine {
public enum AttachmentType {
	Region,
	Boundingbox,
	Mesh,
	Linkedmesh,
	Path,
	Point,
	Clipping
}
}
