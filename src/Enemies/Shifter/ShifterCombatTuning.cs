/*
 * Fixed combat numbers for the Shifter, kept as internal constants rather than config entries.
 * Changing one requires a rebuild, and players cannot edit them. Several groups hold paired or
 * ordered bounds, which need to keep their order when edited.
 */
namespace RallaNix.Enemies.Shifter;

/// <summary>Fixed combat tuning.</summary>
internal static class ShifterCombatTuning {
    internal const int AttacksPerFight = 4;
    internal const int LostFightsBeforeLeave = 2;
    internal const float LostFightResetSeconds = 10f;
    internal const float LeaveTimeout = 10f;
    internal const float LeaveFallbackSeconds = 8f;
    /// <summary>
    /// Both leave-chance values are 0, so any combination of them is 0. For example, the base plus
    /// three times the per-attack value is 0.
    /// </summary>
    internal const float LeaveChanceBase = 0f;
    internal const float LeaveChancePerAttack = 0f;

    internal const float LostSightSeconds = 4f;
    internal const float LostAimSeconds = 0.6f;
    internal const float LostTrackSeconds = 1f;
    internal const float TrackSightRange = 15f;
    internal const float InvestigateArriveDistance = 1f;

    /// <summary>
    /// The chances and shares here lie between 0 and 1. RepeatPenalty3 (0.2) is lower than
    /// RepeatPenalty2 (0.5), and WhipShare is one third computed in float.
    /// </summary>
    internal const float LongRangeChance = 0.8f;
    internal const float ShortGrenadeShare = 0.5f;
    internal const float RepeatPenalty2 = 0.5f;
    internal const float RepeatPenalty3 = 0.2f;
    internal const float WhipShare = 1f / 3f;

    internal const float AttackRange = 22f;
    /// <summary>
    /// Ordered bounds: WhipBandMin 2.5 &lt; WhipBandFull 6 &lt; WhipBandMax 8, all well inside
    /// AttackRange 22.
    /// </summary>
    internal const float WhipBandMin = 2.5f;
    internal const float WhipBandFull = 6f;
    internal const float WhipBandMax = 8f;
    internal const float WindRadius = 2.4f;             // wind cylinder radius
    internal const float WindDownRange = 5f;

    /// <summary>
    /// ReadyMinSeconds 1 and ReadyMaxSeconds 2.5 form a range, and ReadyShortSeconds equals the
    /// minimum.
    /// </summary>
    internal const float ReadyMinSeconds = 1f;
    internal const float ReadyMaxSeconds = 2.5f;
    internal const float ReadyShortSeconds = 1f;

    internal const float StuckFireWindow = 0.3f;

    internal const float OverwatchTimeout = 5f;
    internal const float OverwatchHeightAboveEye = 1.6f;
    internal const float OverwatchMinAboveEye = 0.6f;
    internal const float OverwatchKeepDistance = 4f;
    /// <summary>
    /// OverwatchMinDistance 6 and OverwatchMaxDistance 9 bound a band that lies beyond
    /// OverwatchKeepDistance 4. OverwatchMinAboveEye 0.6 is below OverwatchHeightAboveEye 1.6.
    /// </summary>
    internal const float OverwatchMinDistance = 6f;
    internal const float OverwatchMaxDistance = 9f;
    internal const float OverwatchRetargetInterval = 0.25f;
    internal const float OverwatchLostGrace = 0.5f;

    internal const float DescendMinAboveEye = 1.6f;
    internal const float DescendSpeedRatio = 0.5f;
    internal const float DescendTimeout = 8f;

    internal const int EngageCycleLimit = 10;
    internal const float DroneCombatHeightAboveEye = 0.8f;
    internal const float DroneCombatSpeed = 4.5f;

    internal const float PathFoundSeconds = 1.5f;
    internal const float PathApproachTimeout = 15f;
    internal const float PathCloseMinSeconds = 2f;
    internal const float PathCloseDistance = 2f;
    internal const float PathCloseSameFloorHeight = 1.5f;

    internal const float OverheadTimeout = 7f;

    internal const float GrenadeDropRadius = 1.5f;
    internal const float GrenadeHeightAboveEye = 1.4f;
    internal const float DroneGrenadeSpeed = 6.5f;

    internal const float ChargeSeconds = 1.1f;
    /// <summary>
    /// About 1.5 times ChargeSeconds, since 1.1 × 1.5 = 1.65.
    /// </summary>
    internal const float RapidChargeSeconds = 1.6500001f;
    internal const float BurstInterval = 0.15f;
    internal const float RapidInterval = 0.35f;
    internal const float SingleShotAfterSeconds = 0.3f;
    internal const int RapidShots = 6;                        // shots in a rapid burst
    internal const float SingleShotChance = 0.4f;

    internal const float BurstShotChance = 0.35f;
    internal const float BoltSpeed = 14f;

    internal const float CannonYawLimit = 90f;

    internal const float WhipTellSeconds = 1f;
    internal const float WhipAimLockLead = 0.25f;
    internal const float WhipHitRadius = 0.08f;
    internal const float WhipAimHeightRatio = 0.35f;

    internal const float GrenadeFuseSeconds = 3.8f;
    internal const float GrenadeAfterBlastSeconds = 0.5f;
    internal const float GrenadeRetreatDistance = 6f;
    internal const float WindAfterSeconds = 1f;

    internal const float HatchOpenSeconds = 0.35f;

    internal const float HatchHoldSeconds = 0.8f;

    internal const float FlyStuckSeconds = 0.8f;
    internal const float UnstickSeconds = 0.5f;
    internal const float NoDirectSeconds = 1.5f;
}
