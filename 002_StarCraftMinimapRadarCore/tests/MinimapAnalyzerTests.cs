/*
 * Tests MinimapAnalyzer on synthetic BGRA frames built by the nested Frame helper: a grey
 * background, red rectangles painted where needed, and optional row padding. Each analysis writes
 * a one-byte-per-pixel red mask that the next call can take as its previous mask, so tests chain
 * calls to check newly red counts, colour thresholds with hysteresis, base rectangle counting,
 * presence-based static suppression, clustering into movement points and input checks. The last
 * test runs the analyzer and MinimapAlertRule as a tick loop that swaps two mask buffers.
 */
using StarCraftMinimapRadar.Core.Alerts;
using StarCraftMinimapRadar.Core.Models;
using StarCraftMinimapRadar.Core.Services;

namespace StarCraftMinimapRadar.Core.Tests;

public class MinimapAnalyzerTests
{
    private const int Size = 32;

    /// <summary>A grey BGRA frame; padding adds bytes after each row that look red to a reader ignoring Stride.</summary>
    private sealed class Frame
    {
        public readonly int Width, Height, Stride;
        public readonly byte[] Bgra;

        /// <summary>
        /// Stride is width * 4 plus padding; the body is grey 128 in every channel, while each
        /// padding pixel is written as pure red (B 0, G 0, R 255) so that an analyzer stepping rows
        /// by width would count it.
        /// </summary>
        public Frame(int width = Size, int height = Size, int padding = 0)
        {
            Width = width;
            Height = height;
            Stride = width * 4 + padding;
            Bgra = new byte[Stride * height];
            Array.Fill(Bgra, (byte)128);
            for (var y = 0; y < height; y++)
                for (var i = width * 4; i < Stride; i += 4)
                    (Bgra[y * Stride + i], Bgra[y * Stride + i + 1], Bgra[y * Stride + i + 2]) = ((byte)0, (byte)0, (byte)255);
        }

        /// <summary>
        /// Paints the rectangle from (x, y) to (x + w - 1, y + h - 1) as B 20, G 30, R r and leaves
        /// alpha at 128; returning this lets calls chain.
        /// </summary>
        public Frame Red(int x, int y, int w = 1, int h = 1, byte r = 255)
        {
            for (var yy = y; yy < y + h; yy++)
                for (var xx = x; xx < x + w; xx++)
                {
                    var o = yy * Stride + xx * 4;
                    (Bgra[o], Bgra[o + 1], Bgra[o + 2]) = ((byte)20, (byte)30, r);
                }
            return this;
        }

        /// <summary>
        /// Named arguments keep the analyzer's own defaults for the parameters not listed, while
        /// these three get the test defaults of 2, 12 and 16.
        /// </summary>
        public MinimapAnalyzer.DeltaResult Analyze(byte[]? previous, byte[] output, HudRect? baseRect = null,
            byte[]? presence = null, int minClusterWeight = 2, int maxClusters = 12, byte presenceIncrement = 16) =>
            MinimapAnalyzer.AnalyzeDeltaBgra(Bgra, previous, output, Width, Height, Stride, baseRect, presence,
                minClusterWeight: minClusterWeight, maxClusters: maxClusters, presenceIncrement: presenceIncrement);
    }

    [Fact]
    public void FirstFrameCountsRedButReportsNothingNew()
    {
        var output = new byte[Size * Size];
        var res = new Frame().Red(4, 4, 2, 2).Analyze(null, output);

        // With no previous mask the 2x2 block counts in Total but nothing is new; output[4 * Size
        // + 5] is pixel (5, 4), marked 1.
        Assert.Equal(4, res.Total);
        Assert.Equal(0, res.NewlyRed);
        Assert.Empty(res.Movements);
        Assert.Equal(1, output[4 * Size + 5]);
    }

    [Fact]
    public void RedBlockAppearingGivesNewlyRedAndClusterAtItsCentroid()
    {
        var prev = new byte[Size * Size];
        // Analysing a plain grey frame yields a mask with nothing marked, used as the previous
        // frame.
        new Frame().Analyze(null, prev);

        var res = new Frame().Red(4, 6, 2, 2).Red(20, 20).Analyze(prev, new byte[Size * Size]);

        // The 2x2 block plus the lone pixel give 5, all new.
        Assert.Equal(5, res.Total);
        Assert.Equal(5, res.NewlyRed);
        // The lone pixel at (20,20) is below the default minClusterWeight of 2.
        Assert.Equal(new MovementPoint(4, 6, 4), Assert.Single(res.Movements));
    }

    [Fact]
    public void PixelStillRedIsNotNewAgain()
    {
        var first = new byte[Size * Size];
        new Frame().Red(4, 4, 2, 2).Analyze(null, first);

        var res = new Frame().Red(4, 4, 2, 2).Analyze(first, new byte[Size * Size]);

        Assert.Equal(4, res.Total);
        Assert.Equal(0, res.NewlyRed);
        Assert.Empty(res.Movements);
    }

    [Fact]
    public void RowsAreSteppedByStrideNotByWidth()
    {
        // An 8x4 frame with 8 padding bytes per row; (7, 3) is the last pixel of the last row, so
        // a count of 2 shows padding is skipped and the final column is still read.
        var frame = new Frame(8, 4, padding: 8).Red(0, 1).Red(7, 3);

        Assert.Equal(2, MinimapAnalyzer.CountEnemyPixelsBgra(frame.Bgra, frame.Width, frame.Height, frame.Stride));
        Assert.Equal(2, frame.Analyze(null, new byte[8 * 4]).Total);
    }

    [Fact]
    public void CountEnemyPixelsAppliesColourTestAndRejectsShortBuffer()
    {
        var frame = new Frame(8, 2).Red(0, 0).Red(1, 0, r: 199).Red(2, 0, r: 200).Red(3, 0);
        frame.Bgra[3 * 4 + 1] = 101; // green too high

        Assert.Equal(2, MinimapAnalyzer.CountEnemyPixelsBgra(frame.Bgra, 8, 2, frame.Stride));
        // A span holding one row for a two-row frame returns 0 instead of throwing.
        Assert.Equal(0, MinimapAnalyzer.CountEnemyPixelsBgra(frame.Bgra.AsSpan(0, frame.Stride), 8, 2, frame.Stride));
    }

    [Fact]
    public void PixelThatWasRedStaysRedDownToMinRedKeep()
    {
        var prev = new byte[Size * Size];
        new Frame().Red(0, 0).Analyze(null, prev);

        var output = new byte[Size * Size];
        // Red 170 stays red only at (0, 0), which the previous mask marked; the same 170 at (10,
        // 10) and 149 at (12, 12) do not become red.
        var res = new Frame().Red(0, 0, r: 170).Red(10, 10, r: 170).Red(12, 12, r: 149).Analyze(prev, output);

        Assert.Equal(1, output[0]);
        Assert.Equal(0, output[10 * Size + 10]);
        Assert.Equal(1, res.Total);
        Assert.Equal(0, res.NewlyRed);

        // Even when marked in the previous mask, red 149 is dropped, so the keep level lies
        // between 150 and 170.
        prev[12 * Size + 12] = 1;
        Assert.Equal(0, new Frame().Red(12, 12, r: 149).Analyze(prev, output).Total);
    }

    [Fact]
    public void BaseRectCountsOnlyRedInsideIt()
    {
        // The block spans 8..11 on each axis and the base rectangle starts at 10, so the overlap
        // is 2x2 = 4 pixels, while Total counts all 16.
        var res = new Frame().Red(8, 8, 4, 4).Analyze(null, new byte[Size * Size], new HudRect(10, 10, 4, 4));

        Assert.Equal(16, res.Total);
        Assert.Equal(4, res.BaseRedPixels);
        Assert.Equal(0, new Frame().Red(8, 8, 4, 4).Analyze(null, new byte[Size * Size], HudRect.Empty).BaseRedPixels);
    }

    [Fact]
    public void PresenceMakesLingeringRedStaticAndDecaysWhenItGoes()
    {
        var baseRect = new HudRect(0, 0, 16, 16);
        var presence = new byte[Size * Size];
        var a = new byte[Size * Size];
        var b = new byte[Size * Size];

        // Two red ticks with increment 60 raise presence at (2, 2) from 0 to 120.
        var first = new Frame().Red(2, 2, 2, 2).Analyze(null, a, baseRect, presence, presenceIncrement: 60);
        var second = new Frame().Red(2, 2, 2, 2).Red(8, 8, 2, 2).Analyze(a, b, baseRect, presence, presenceIncrement: 60);

        Assert.Equal(4, first.BaseRedPixels);
        Assert.Equal(120, presence[2 * Size + 2]);
        // The old block is static now; only the new one counts in the base and as movement.
        Assert.Equal(8, second.Total);
        Assert.Equal(4, second.BaseRedPixels);
        Assert.Equal(new MovementPoint(8, 8, 4), Assert.Single(second.Movements));

        // A grey tick with the default decay lowers 120 to 116; the two masks swap roles as
        // previous and output.
        new Frame().Analyze(b, a, baseRect, presence);
        Assert.Equal(116, presence[2 * Size + 2]);
        // A presence of 3 clamps at 0 under the decay of 4 instead of wrapping to a large value.
        presence[0] = 3;
        new Frame().Analyze(a, b, baseRect, presence);
        Assert.Equal(0, presence[0]);
    }

    [Fact]
    public void ClustersBelowMinWeightDropAndOnlyTheHeaviestMaxClustersStay()
    {
        var prev = new byte[Size * Size];
        new Frame().Analyze(null, prev);
        // Blocks weigh 2 (1x2), 3 (3x1), 4 (2x2) and 1 (lone pixel), giving 10 newly red.
        var frame = new Frame().Red(0, 0, 1, 2).Red(16, 0, 3, 1).Red(0, 16, 2, 2).Red(16, 16);

        var res = frame.Analyze(prev, new byte[Size * Size], maxClusters: 2);

        Assert.Equal(10, res.NewlyRed);
        // The lone pixel drops under the minimum weight of 2, and maxClusters 2 keeps the heaviest
        // two, ordered 4 then 3.
        Assert.Equal(new[] { 4, 3 }, res.Movements.Select(m => m.Weight));
        // Minimum weight 3 removes the clusters of 2 and 1, leaving 4 and 3.
        Assert.Equal(2, frame.Analyze(prev, new byte[Size * Size], minClusterWeight: 3).Movements.Count);
    }

    [Fact]
    public void ShortBufferGivesEmptyResultAndLeavesMasks()
    {
        var frame = new Frame().Red(0, 0, 8, 8);
        // Filling the masks with 7 and 9 shows the one-byte-short frame leaves them untouched.
        var output = Enumerable.Repeat((byte)7, Size * Size).ToArray();
        var presence = Enumerable.Repeat((byte)9, Size * Size).ToArray();

        var res = MinimapAnalyzer.AnalyzeDeltaBgra(frame.Bgra.AsSpan(0, frame.Bgra.Length - 1), null, output,
            Size, Size, frame.Stride, presenceMask: presence);

        Assert.Equal(0, res.Total);
        Assert.Empty(res.Movements);
        Assert.All(output, v => Assert.Equal(7, v));
        Assert.All(presence, v => Assert.Equal(9, v));
    }

    [Fact]
    public void TooSmallOutputMaskThrows()
    {
        // Unlike a short frame buffer, an output mask one byte short of width * height throws.
        Assert.Throws<ArgumentException>(() => new Frame().Analyze(null, new byte[Size * Size - 1]));
    }

    [Fact]
    public void StandardPresetIsTheAnalyzerDefaults()
    {
        Assert.Equal(
            new SensitivityPreset(MinimapAnalyzer.DefaultStaticThreshold, MinimapAnalyzer.DefaultPresenceIncrement, MinimapAnalyzer.DefaultPresenceDecay),
            DetectionSensitivityPresets.Get(DetectionSensitivity.Balanced));
    }

    [Fact]
    public void AnalyzerOutputFeedsTheRuleAsTheMonitorDoes()
    {
        var baseRect = new HudRect(0, 0, 16, 16);
        var rule = new MinimapAlertRule { MovementThreshold = 4, BaseAlertEnabled = true };
        var preset = DetectionSensitivityPresets.Get(DetectionSensitivity.Balanced);
        // After each tick the buffers swap, so the mask just written becomes the previous one.
        byte[] prev = new byte[Size * Size], cur = new byte[Size * Size], presence = new byte[Size * Size];
        var firstTick = true;
        var t = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        IReadOnlyList<MinimapAlert> Tick(Frame f)
        {
            // The first tick passes no previous mask, so nothing counts as newly red on it.
            var res = MinimapAnalyzer.AnalyzeDeltaBgra(f.Bgra, firstTick ? null : prev, cur, f.Width, f.Height, f.Stride,
                baseRect, presence, staticThreshold: preset.StaticThreshold,
                presenceIncrement: preset.PresenceIncrement, presenceDecay: preset.PresenceDecay);
            (prev, cur) = (cur, prev);
            firstTick = false;
            t = t.AddMilliseconds(600);
            // The fourth value is the frame's pixel count, 32 * 32 = 1024.
            return rule.Evaluate(new MinimapSnapshot(res.Total, res.NewlyRed, res.BaseRedPixels, f.Width * f.Height, res.Movements, t));
        }

        Assert.Empty(Tick(new Frame()));
        // The 3x3 block inside the base gives 9 newly red pixels, above the threshold of 4, and 9
        // base pixels, enough to enter the base, so both alerts fire.
        var alerts = Tick(new Frame().Red(4, 4, 3, 3));

        Assert.Equal(new[] { MinimapAlertKind.EnemyMovement, MinimapAlertKind.BaseProximity }, alerts.Select(a => a.Kind));
        Assert.Equal(9, alerts[1].PixelCount);
        Assert.Equal(AlertSeverity.Critical, alerts[1].Severity);
    }
}
