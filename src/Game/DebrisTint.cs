using UnityEngine;

namespace RallaNix.Game
{
    /// <summary>Colours the death debris ("Bits" particles) like the enemy's body.</summary>
    internal static class DebrisTint
    {
        public static void Apply(ParticleSystem ps, Color color)
        {
            if (ps == null) return;
            ParticleSystem.MainModule main = ps.main;
            main.startColor = color;
        }
    }
}
