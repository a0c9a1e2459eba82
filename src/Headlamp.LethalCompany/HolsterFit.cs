using UnityEngine;

namespace Headlamp;

/// <summary>
/// The lamp's default fit on the head bone (spine.004), in the bone's axes: on the forehead, facing forward.
/// Plugin binds these as the "Fit" defaults.
/// </summary>
internal static class HolsterFit
{
    internal static readonly Vector3 Position = new Vector3(0f, 0.2f, 0.12f);
    internal static readonly Vector3 Rotation = new Vector3(0f, 0f, 0f);
}
