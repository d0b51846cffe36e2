/*
 * Drives MinimapAlertRule.Evaluate with hand-built snapshots whose timestamps are offsets from a
 * fixed instant, checking the movement threshold, the cooldown, base-proximity alerts with
 * separate entry and exit levels, and Reset. Each test builds its own rule because the rule
 * carries cooldown and in-base state from one call to the next.
 */
using StarCraftMinimapRadar.Core.Alerts;
using StarCraftMinimapRadar.Core.Models;

namespace StarCraftMinimapRadar.Core.Tests;

public class MinimapAlertRuleTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Passes newlyRed as both of the first two snapshot values and supplies no movement points, so
    /// only the counts and the time vary.
    /// </summary>
    private static MinimapSnapshot Snap(int newlyRed, int baseRed = 0, double seconds = 0) =>
        new(newlyRed, newlyRed, baseRed, 1024, Array.Empty<MovementPoint>(), T0.AddSeconds(seconds));

    private static MinimapAlertKind[] Kinds(IReadOnlyList<MinimapAlert> alerts) => alerts.Select(a => a.Kind).ToArray();

    [Fact]
    public void MovementAtThresholdRaisesWarning()
    {
        var rule = new MinimapAlertRule { MovementThreshold = 4 };

        Assert.Empty(rule.Evaluate(Snap(3)));
        var alert = Assert.Single(rule.Evaluate(Snap(4)));

        Assert.Equal(MinimapAlertKind.EnemyMovement, alert.Kind);
        Assert.Equal(AlertSeverity.Warning, alert.Severity);
        Assert.Equal(4, alert.PixelCount);
        Assert.Contains("+4", alert.Message);
    }

    [Fact]
    public void CooldownRestartsOnlyWhenAnAlertFires()
    {
        var rule = new MinimapAlertRule();

        // Timestamps 0, 1.5, 2 and 3.9 s show that the default cooldown is longer than 1.9 s and
        // at most 2 s, and that it is counted from the last alert that fired rather than the last
        // call.
        Assert.Single(rule.Evaluate(Snap(5, seconds: 0)));
        Assert.Empty(rule.Evaluate(Snap(5, seconds: 1.5)));
        Assert.Single(rule.Evaluate(Snap(5, seconds: 2)));
        Assert.Empty(rule.Evaluate(Snap(5, seconds: 3.9)));
    }

    [Fact]
    public void BaseAlertFiresOncePerEntryWithHysteresis()
    {
        // A threshold of 100 keeps movement alerts silent, so only base alerts appear.
        var rule = new MinimapAlertRule { BaseAlertEnabled = true, MovementThreshold = 100 };

        Assert.Empty(rule.Evaluate(Snap(0, baseRed: 2)));
        var alert = Assert.Single(rule.Evaluate(Snap(0, baseRed: 3)));
        Assert.Equal(MinimapAlertKind.BaseProximity, alert.Kind);
        Assert.Equal(AlertSeverity.Critical, alert.Severity);
        Assert.Equal(3, alert.PixelCount);

        // Once inside, counts of 8, 2 and 3 keep the rule in base; only a drop to 1 counts as
        // leaving, after which 3 alerts again.
        Assert.Empty(rule.Evaluate(Snap(0, baseRed: 8)));
        Assert.Empty(rule.Evaluate(Snap(0, baseRed: 2)));
        Assert.Empty(rule.Evaluate(Snap(0, baseRed: 3)));
        Assert.Empty(rule.Evaluate(Snap(0, baseRed: 1)));
        Assert.Single(rule.Evaluate(Snap(0, baseRed: 3)));
    }

    [Fact]
    public void BaseAlertsStayOffUnlessEnabled()
    {
        var rule = new MinimapAlertRule();

        Assert.Equal(new[] { MinimapAlertKind.EnemyMovement }, Kinds(rule.Evaluate(Snap(5, baseRed: 50))));
    }

    [Fact]
    public void ResetClearsCooldownAndInBaseState()
    {
        var rule = new MinimapAlertRule { BaseAlertEnabled = true };
        Assert.Equal(2, rule.Evaluate(Snap(5, baseRed: 5)).Count);
        // At 0.5 s the movement alert is held by the cooldown and the base alert by the in-base
        // state.
        Assert.Empty(rule.Evaluate(Snap(5, baseRed: 5, seconds: 0.5)));

        rule.Reset();

        Assert.Equal(new[] { MinimapAlertKind.EnemyMovement, MinimapAlertKind.BaseProximity },
            Kinds(rule.Evaluate(Snap(5, baseRed: 5, seconds: 0.6))));
    }
}
