namespace RallaNix.Enemies.Shifter;

/// <summary>Vertical whip command ids.</summary>
internal enum WhipCommand {
    /// <summary>
    /// None is the zero value, so an unset WhipCommand reads as None.
    /// </summary>
    None,
    Lash,
    Player,
    Object,
    Tell,
    Release,
}
