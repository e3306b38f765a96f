/*
 * Flag bits for a bone's transform inheritance; OnlyTranslation, 7, equals NoRotationOrReflection
 * | NoScaleOrReflection.
 */
namespace Spine {
[System.FlagsAttribute]
public enum TransformMode {
	Normal = 0,
	OnlyTranslation = 7,
	NoRotationOrReflection = 1,
	NoScale = 2,
	NoScaleOrReflection = 6
};
}
