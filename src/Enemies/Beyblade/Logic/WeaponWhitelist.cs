/*
 * Holds weapon names in a set that ignores case. The set is built from comma-separated text or
 * from a collection, and Contains answers whether a hit weapon's name is listed.
 */
using System;
using System.Collections.Generic;

namespace RallaNix.Enemies.Beyblade.Logic;

public sealed class WeaponWhitelist {
    private readonly HashSet<string> _names;

    /// <summary>
    /// Private so that every instance comes from NewSet and keeps the case-insensitive comparer.
    /// </summary>
    private WeaponWhitelist(HashSet<string> names) {
        _names = names;
    }

    /// <summary>Parsed names, as configured (original case, trimmed).</summary>
    public IReadOnlyCollection<string> Names => _names;

    /// <summary>Comma-separated config text. Never throws; empty or blank entries are ignored.</summary>
    public static WeaponWhitelist Parse(string? commaSeparated) {
        if (string.IsNullOrWhiteSpace(commaSeparated)) return new WeaponWhitelist(NewSet());
        return FromCollection(commaSeparated.Split(','));
    }

    public static WeaponWhitelist FromCollection(IEnumerable<string>? names) {
        var set = NewSet();
        if (names != null) {
            foreach (var name in names) {
                // Blank entries are dropped and the rest are trimmed. For example, " Sword ,sword"
                // stores only "Sword".
                if (!string.IsNullOrWhiteSpace(name)) set.Add(name.Trim());
            }
        }
        return new WeaponWhitelist(set);
    }

    public bool Contains(string? weaponName) {
        // The lookup name is trimmed too, so surrounding spaces never block a match.
        if (string.IsNullOrWhiteSpace(weaponName)) return false;
        return _names.Contains(weaponName.Trim());
    }

    private static HashSet<string> NewSet() => new(StringComparer.OrdinalIgnoreCase);
}
