using System;
using System.Collections.Generic;

namespace RallaNix.Enemies.Shifter.Logic
{
    /// <summary>
    /// Parsing for chat-speech options: one configured string holds several options separated by Separator, one
    /// is picked per speech. No REPO types.
    /// </summary>
    public static class ChatPhraseList
    {
        public const char Separator = '|';

        /// <summary>Options of one configured value, trimmed, empty entries dropped (option order kept).</summary>
        public static string[] Parse(string text)
        {
            // Null or whitespace gives an empty array, never null.
            if (string.IsNullOrWhiteSpace(text)) return Array.Empty<string>();
            List<string> result = new List<string>();
            foreach (string part in text.Split(Separator))
            {
                string trimmed = part.Trim();
                // " a | | b " gives ["a", "b"].
                if (trimmed.Length > 0) result.Add(trimmed);
            }
            return result.ToArray();
        }
    }

    /// <summary>
    /// Parsing for the light-color index list ("0, 3, 5"): numbers are indexes into the enemy's configured color
    /// list. Invalid entries are dropped, duplicates kept once; blank/empty input means every color.
    /// Pick is the deterministic half — the caller rolls a number and delegates here. No REPO types.
    /// </summary>
    public static class ColorIndexList
    {
        public static IReadOnlyList<int> Parse(string text, int colorCount)
        {
            List<int> result = new List<int>();
            // A colorCount of zero or less gives an empty list, even for blank text.
            if (colorCount <= 0) return result;
            if (!string.IsNullOrWhiteSpace(text))
            {
                foreach (string part in text.Split(','))
                {
                    // With colorCount 5, "0, 3, 9, 3, x" gives [0, 3]: 9 is out of range, the
                    // second 3 is a duplicate, and x is not a number.
                    if (int.TryParse(part.Trim(), out int index) && index >= 0 && index < colorCount && !result.Contains(index))
                        result.Add(index);
                }
            }
            // If no entry survived, every color is used. colorCount 3 gives [0, 1, 2].
            if (result.Count == 0)
                for (int i = 0; i < colorCount; i++) result.Add(i);
            return result;
        }

        /// <summary>
        /// The roll's index within the list: roll (0..1) scaled by the list size, clamped to the last entry
        /// (roll 1.0 is the upper limit only). Empty list -> 0.
        /// </summary>
        public static int Pick(IReadOnlyList<int> candidates, double roll)
        {
            if (candidates == null || candidates.Count == 0) return 0;
            // Truncates toward zero. With 3 candidates, roll 0.5 picks position 1 and roll 1.0 is
            // clamped to position 2.
            int index = (int)(roll * candidates.Count);
            if (index < 0) index = 0;
            if (index >= candidates.Count) index = candidates.Count - 1;
            // Returns the stored color index, not its position in the list.
            return candidates[index];
        }
    }

    /// <summary>
    /// Shifter human-chase pacing: a "fight" is AttacksPerFight attacks; after each attack the Shifter leaves with
    /// a chance that climbs per attack (leaveChanceBase + leaveChancePerAttack * attacks so far);
    /// LostFightsBeforeLeave lost searches mean it gives up. After a lost search a reset countdown runs, a
    /// re-engage cancels it. No REPO types anywhere.
    /// </summary>
    public sealed class ShifterFightRecord
    {
        private readonly int[] _hits;
        private float _resetTimer = -1f;     // >= 0 while resetting after losing a fight

        // The kind of the last resolved attack (for the repeat penalty). -1 = no attack yet.
        public int LastKind { get; private set; } = -1;

        public ShifterFightRecord(int attacksPerFight, int lostFightsBeforeLeave, float lostResetSeconds, int attackKinds)
        {
            AttacksPerFight = attacksPerFight;
            LostFightsBeforeLeave = lostFightsBeforeLeave;
            LostResetSeconds = lostResetSeconds;
            // At least one hit slot, so a kind count of zero or less still leaves kind 0
            // countable.
            _hits = new int[System.Math.Max(1, attackKinds)];
        }

        public int AttacksPerFight { get; }
        public int LostFightsBeforeLeave { get; }
        public float LostResetSeconds { get; }

        /// <summary>The attack counter; it drives the leave chance and the end of the fight.</summary>
        public int Attacks { get; private set; }
        public int Engages { get; private set; }
        public int LostFights { get; private set; }
        public bool ResetCountdownActive => _resetTimer >= 0f;

        public void NoteEngage() => Engages++;

        /// <summary>Registers a resolved attack; returns true when the fight should end (attacks exhausted, or the
        /// leave roll succeeded). A failed roll adds leaveChancePerAttack the next time (the raise).
        /// roll is in [0,1); less than the chance means leave.</summary>
        public bool CountAttack(float leaveChanceBase, float leaveChancePerAttack, float roll)
        {
            // Uses the count before this attack, so the first attack rolls against the base alone.
            // With base 0.1 and 0.05 per attack, the third attack's chance is 0.2.
            float chance = leaveChanceBase + leaveChancePerAttack * Attacks;
            Attacks++;
            // With AttacksPerFight at 1 or less, the first attack always ends the fight.
            return Attacks >= AttacksPerFight || roll < chance;
        }

        /// <summary>Counts a lost search and starts the reset countdown; returns true when the Shifter leaves.</summary>
        public bool SearchFailed()
        {
            LostFights++;
            // Every lost search restarts the full countdown.
            _resetTimer = LostResetSeconds;
            // With LostFightsBeforeLeave at 0 or less, the first lost search leaves.
            return LostFights >= LostFightsBeforeLeave;
        }

        public void Reengaged() => _resetTimer = -1f;

        /// <summary>Advances the post-fight reset timer; true on the tick it elapses (the record is reset).</summary>
        public bool Tick(float dt)
        {
            if (_resetTimer < 0f) return false;
            _resetTimer -= dt;
            // Fires once the timer reaches zero or below. With LostResetSeconds 0, the reset
            // happens on the next tick.
            if (_resetTimer > 0f) return false;
            Reset();
            return true;
        }

        /// <summary>Run length of the current kind (1 right after the kind resolves).</summary>
        public int Streak { get; private set; }

        /// <summary>Registers a resolved attack kind.</summary>
        public void NoteKind(int kind)
        {
            // For kinds 2, 2, 2, 5 the Streak goes 1, 2, 3, 1.
            Streak = kind == LastKind ? Streak + 1 : 1;
            LastKind = kind;
        }

        /// <summary>
        /// Weight factor for choosing this kind: 1 when it differs from the last kind, penalty2 for the second
        /// time in a row, penalty3 from the third on.
        /// </summary>
        public float RepeatFactor(int kind, float penalty2, float penalty3)
        {
            // After Reset, LastKind is -1 and Streak is 0, so every kind weighs 1.
            if (kind != LastKind || Streak <= 0) return 1f;
            return Streak == 1 ? penalty2 : penalty3;
        }

        /// <summary>Per-kind landed-hit counter. Out-of-range kinds are ignored.</summary>
        public void RecordHit(int kind)
        {
            if (kind >= 0 && kind < _hits.Length) _hits[kind]++;
        }

        public int Hits(int kind) => kind >= 0 && kind < _hits.Length ? _hits[kind] : 0;
        public int TotalHits { get { int t = 0; foreach (int h in _hits) t += h; return t; } }

        public void Reset()
        {
            Attacks = 0;
            Engages = 0;
            LostFights = 0;
            LastKind = -1;
            Streak = 0;
            _resetTimer = -1f;
            Array.Clear(_hits, 0, _hits.Length);
        }
    }
}
