using System;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Spine;

namespace Spine.Unity {
/// <summary>
/// Common access to the skeleton data and live skeleton of a component, whatever its rendering
/// type.
/// </summary>
public interface ISkeletonComponent {
/// <summary>
/// Gets the <see cref="Spine.Unity.SkeletonDataAsset"/> used with this skeleton component.
/// </summary>
SkeletonDataAsset SkeletonDataAsset { get; }
/// <summary>
/// Gets the internal instance of a skeleton rendered by this component.
/// </summary>
Skeleton Skeleton { get; }
}
}
