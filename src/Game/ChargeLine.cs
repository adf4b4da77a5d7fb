namespace RallaNix.Game;

/// <summary>How a direct line to a target should be taken.</summary>
public enum ChargeLine {
    /// <summary>
    /// Direct is the zero value, so an unset ChargeLine reads as Direct.
    /// </summary>
    Direct,
    Approach,
    NoRoute,
}
