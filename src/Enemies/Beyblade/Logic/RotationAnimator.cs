namespace RallaNix.Enemies.Beyblade.Logic;

/// <summary>
/// 回転の速さの計算。
/// - 通常時  baseSpeed
/// - 突撃中  baseSpeed × chargeMultiplier
///
/// Unity の Time.deltaTime に依存しないので、
/// xUnit で検証できる。
/// </summary>
public sealed class RotationAnimator
{
    private readonly float _baseSpeed;
    private readonly float _chargeMultiplier;

    public RotationAnimator(float baseSpeed, float chargeMultiplier)
    {
        // A negative base speed becomes 0, so the top never spins backwards.
        _baseSpeed = baseSpeed < 0f ? 0f : baseSpeed;
        // A multiplier below 1 is raised to 1, so charging is never slower than normal. For
        // example, base 720 with a multiplier of 2 gives 1440.
        _chargeMultiplier = chargeMultiplier < 1f ? 1f : chargeMultiplier;
    }

    /// <summary>今の回転速度</summary>
    public float CurrentSpeed { get; private set; }

    /// <summary>突撃中かどうかから今の回転速度を求めて返す。</summary>
    public float Tick(bool charging)
    {
        // CurrentSpeed stays 0 until the first Tick.
        CurrentSpeed = charging ? _baseSpeed * _chargeMultiplier : _baseSpeed;
        return CurrentSpeed;
    }
}
