namespace RallaNix.Enemies.Shifter.Logic;

/// <summary>Form a Shifter takes when it spawns.</summary>
public enum ShifterSpawnForm {
    /// <summary>
    /// Config files store these by name, so renaming a member breaks saved SpawnForm values.
    /// </summary>
    AlwaysDrone,
    DroneAfterTransform,
    AlwaysSemibot,
}
