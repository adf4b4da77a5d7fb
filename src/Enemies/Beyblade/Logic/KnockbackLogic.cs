using RallaNix.Template.Logic;
using Vec3 = RallaNix.Template.Logic.Vec3;

namespace RallaNix.Enemies.Beyblade.Logic;

/// <summary>
/// 激突したときの押し出し (Knockback) の計算。水平方向だけに押し出す。
/// </summary>
public static class KnockbackLogic
{
    /// <summary>
    /// 激突方向から水平方向の押し出しを求める (長さ = strength)。
    /// 水平方向が決まらないときは Vec3.Zero とする。
    /// </summary>
    public static Vec3 ComputeHorizontalImpulse(Vec3 contactDirection, float strength, Vec3 fallbackHorizontal = default)
    {
        Vec3 horizontal = contactDirection.Horizontal();
        if (horizontal.SqrMagnitude < 1e-12f)
        {
            // 真上・真下からの激突: 水平方向がないので
            // 渡された値を使う
            horizontal = fallbackHorizontal.Horizontal();
        }

        // A zero fallback also has no horizontal part, so it ends here as Vec3.Zero.
        var normalized = horizontal.Normalized();
        if (normalized.SqrMagnitude < 1e-12f) return Vec3.Zero;

        // The length is always strength, whatever the contact magnitude. For example, strength 20
        // gives a push of length 20.
        return normalized * strength;
    }
}
