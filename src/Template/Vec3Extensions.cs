using RallaNix.Template.Logic;
using UnityEngine;

namespace RallaNix.Template;

/// <summary>Conversions between the engine-free Vec3 and Unity's Vector3.</summary>
public static class Vec3Extensions
{
    public static Vec3 ToVec3(this Vector3 v) => new Vec3(v.x, v.y, v.z);

    public static Vector3 ToUnity(this Vec3 v) => new Vector3(v.X, v.Y, v.Z);
}
