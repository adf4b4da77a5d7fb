/*
 * Checks the pure logic helpers without a scene: whitelist, chat-phrase and colour-index parsing,
 * charge direction, horizontal knockback and spin speed. The assembly attribute runs every test in
 * the project serially, since the scene tests share static state such as the locale, the Photon
 * flags and the random seed.
 */
using RallaNix.Enemies.Beyblade.Logic;
using RallaNix.Enemies.Shifter.Logic;
using RallaNix.Template.Logic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RallaNix.Tests;

public class LogicTests
{
    [Fact]
    public void WeaponWhitelistParsesCommaSeparatedNamesIgnoringCaseAndBlanks()
    {
        // Names are trimmed and blanks dropped, and the later upper-case repeat of the first name
        // is removed while its first spelling is kept.
        var list = WeaponWhitelist.Parse(" Item Melee Sword, ,item gun handgun,ITEM MELEE SWORD ");

        Assert.Equal(new[] { "Item Melee Sword", "item gun handgun" }, list.Names);
        Assert.True(list.Contains("item melee sword"));
        // Lookups trim and ignore case, and an empty name never matches.
        Assert.True(list.Contains(" Item Gun Handgun "));
        Assert.False(list.Contains("Item Melee Frying Pan"));
        Assert.False(list.Contains(""));
        Assert.Empty(WeaponWhitelist.Parse("  ").Names);
    }

    [Fact]
    public void ChargeDirectionPointsAtTheTargetOrFallsBackWhenOnTop()
    {
        // (4,0,5) - (1,0,1) = (3,0,4), which has length 5, giving (0.6, 0, 0.8).
        var dir = ChargeLogic.ChargeDirection(new Vec3(1, 0, 1), new Vec3(4, 0, 5));
        Assert.Equal(0.6f, dir.X, 4);
        Assert.Equal(0.8f, dir.Z, 4);

        // The two points coincide, so the fallback (0,0,5), normalised to z 1, is used; with no
        // fallback the result has zero length.
        var fallback = ChargeLogic.ChargeDirection(new Vec3(2, 0, 2), new Vec3(2, 0, 2), new Vec3(0, 0, 5));
        Assert.Equal(1f, fallback.Z, 4);
        Assert.Equal(0f, ChargeLogic.ChargeDirection(Vec3.Zero, Vec3.Zero).Magnitude, 4);
    }

    [Fact]
    public void KnockbackImpulseIsHorizontalWithTheStrengthAsLength()
    {
        // Y is dropped: (3,0,4) has length 5, and scaling it to 20 gives (12, 0, 16).
        var push = KnockbackLogic.ComputeHorizontalImpulse(new Vec3(3, 7, 4), 20f);
        Assert.Equal(0f, push.Y, 4);
        Assert.Equal(12f, push.X, 4);
        Assert.Equal(16f, push.Z, 4);

        // Straight down: the fallback's horizontal part decides, and without one there is no push.
        Assert.Equal(5f, KnockbackLogic.ComputeHorizontalImpulse(new Vec3(0, -1, 0), 5f, new Vec3(0, 3, -2)).Magnitude, 4);
        Assert.Equal(0f, KnockbackLogic.ComputeHorizontalImpulse(new Vec3(0, -1, 0), 5f).Magnitude, 4);
    }

    [Fact]
    public void RotationAnimatorSpinsFasterWhileChargingAndNeverBackwards()
    {
        // With a base of 720 and a charge multiplier of 2, speed starts at 0, is 1440 while
        // charging and 720 otherwise.
        var spin = new RotationAnimator(720f, 2f);
        Assert.Equal(0f, spin.CurrentSpeed);
        Assert.Equal(1440f, spin.Tick(charging: true));
        Assert.Equal(720f, spin.Tick(charging: false));

        // A negative base clamps to 0, and a multiplier of 0.5 while charging still yields the
        // base 100, so charging never slows the spin.
        var clamped = new RotationAnimator(-5f, 0.5f);
        Assert.Equal(0f, clamped.Tick(true));
        Assert.Equal(100f, new RotationAnimator(100f, 0.5f).Tick(true));
    }

    [Fact]
    public void ChatPhrasesSplitOnBarsAndDropEmptyOptions()
    {
        // Options are split on |, trimmed, and the empty middle one dropped; null gives an empty
        // list.
        Assert.Equal(new[] { "a", "b c" }, ChatPhraseList.Parse(" a | | b c "));
        Assert.Empty(ChatPhraseList.Parse(null!));
    }

    [Fact]
    public void ColorIndicesKeepValidUniqueEntriesAndPickClampsTheRoll()
    {
        // With a count of 5, 9 is out of range, the second 3 is a duplicate and x is not a number,
        // which leaves 0 and 3.
        Assert.Equal(new[] { 0, 3 }, ColorIndexList.Parse("0, 3, 9, 3, x", 5));
        // When no entry is valid, the result falls back to every index below the count; a count of
        // 0 gives nothing.
        Assert.Equal(new[] { 0, 1, 2 }, ColorIndexList.Parse("7", 3));
        Assert.Empty(ColorIndexList.Parse("1", 0));

        var candidates = new[] { 4, 6, 8 };
        // A roll of 0.5 over three candidates picks index 1 (6), a roll of 1.0 is clamped to the
        // last (8), and an empty list gives 0.
        Assert.Equal(6, ColorIndexList.Pick(candidates, 0.5));
        Assert.Equal(8, ColorIndexList.Pick(candidates, 1.0));
        Assert.Equal(0, ColorIndexList.Pick(new int[0], 0.3));
    }
}
