namespace RallaNix.Enemies.Beyblade;

/// <summary>Selects what a Beigoma model spawns as.</summary>
public enum BeybladeVariant {
    /// <summary>
    /// The member names match BeybladeConfig.BeigomaSection and RaigomaSection.
    /// </summary>
    Beigoma,
    Raigoma,
}
