using RallaNix.Template.Logic;
using Vec3 = RallaNix.Template.Logic.Vec3;

namespace RallaNix.Enemies.Beyblade.Logic;

/// <summary>
/// 突撃 (追跡中に標的へ向かって突進する動き) の方向の計算。
/// </summary>
public static class ChargeLogic
{
    /// <summary>
    /// 標的へ向かう突撃方向 (長さ 1)。標的が重なっている
    /// (距離 0 に近い) ときは進みたい方向が不定なので、fallbackDirection を使う。
    /// </summary>
    public static Vec3 ChargeDirection(Vec3 self, Vec3 target, Vec3 fallbackDirection = default)
    {
        Vec3 diff = target - self;

        // A squared length under 1e-12 means the two points are less than 1e-6 apart.
        if (diff.SqrMagnitude < 1e-12f) return fallbackDirection.Normalized();

        return diff.Normalized();
    }
}
