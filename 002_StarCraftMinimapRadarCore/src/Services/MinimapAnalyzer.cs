using StarCraftMinimapRadar.Core.Models;

namespace StarCraftMinimapRadar.Core.Services;

/// <summary>
/// Stateless. Frame-to-frame state lives only in the masks the caller owns and passes to
/// AnalyzeDeltaBgra.
/// </summary>
public static class MinimapAnalyzer
{
    public const byte DefaultMinRed = 200;
    public const byte DefaultMinRedKeep = 150;
    public const byte DefaultMaxGreen = 100;
    public const byte DefaultMaxBlue = 100;
    public const int DefaultClusterCellSize = 16;
    public const int DefaultMaxClusters = 12;
    public const int DefaultMinClusterWeight = 2;

    // ==== 정적 오브젝트 필터 기본값 (Standard 프리셋) ====
    /// <summary>
    /// presenceMask 가 이 값에 도달하면 픽셀은 "정적"으로 간주되어
    /// Movements / BaseRedPixels 에서 제외된다. 이벤트 스트림과
    /// 잔재 표시는 계속 활성.
    /// </summary>
    public const byte DefaultStaticThreshold = 100;

    /// <summary>
    /// trailing red(또는 hold-red) 로 빨강 판정이 유지될 때 increment.
    /// 60fps 에서 standard 기본 = 16 → ~7프레임 (~100ms) 정도 누적되면 정적.
    /// </summary>
    public const byte DefaultPresenceIncrement = 16;

    /// <summary>
    /// 비-빨강 프레임에 decrement. 표준 4 → 약 25 프레임 (~0.4초) 후 완전 소거.
    /// </summary>
    public const byte DefaultPresenceDecay = 4;

    /// <summary>
    /// Counts pixels that pass the red test, with no frame history. Rows are stride bytes apart and
    /// each pixel takes 4 bytes.
    /// </summary>
    public static int CountEnemyPixelsBgra(ReadOnlySpan<byte> bgra, int width, int height, int stride,
        byte minRed = DefaultMinRed, byte maxGreen = DefaultMaxGreen, byte maxBlue = DefaultMaxBlue)
    {
        // A buffer shorter than stride*height yields 0 instead of reading past its end.
        if (bgra.Length < stride * height) return 0;

        var count = 0;
        for (var y = 0; y < height; y++)
        {
            var rowStart = y * stride;
            for (var x = 0; x < width; x++)
            {
                var offset = rowStart + x * 4;
                var b = bgra[offset + 0];
                var g = bgra[offset + 1];
                var r = bgra[offset + 2];

                if (r >= minRed && g <= maxGreen && b <= maxBlue)
                {
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Total counts every red pixel, static ones included. NewlyRed and BaseRedPixels leave static
    /// pixels out.
    /// </summary>
    public readonly record struct DeltaResult(
        int Total,
        int NewlyRed,
        int BaseRedPixels,
        IReadOnlyList<MovementPoint> Movements);

    /// <summary>
    /// 연속 프레임 비교로 "새로 등장한 적 픽셀"의 움직임을 추적한다.
    /// 픽셀 색상만으로는 본진 기지·자원 채취 지점처럼 부동(static)인 적 객체와
    /// 실제 이동 중인 유닛을 구분할 수 없으므로, 프레임 간 빨강 마스크 변화로
    /// 우회 추정한다. SC2 미니맵 배경이 회색 계열이라 빨강 픽셀의 닫힘/열림이
    /// 유닛의 등장/소멸과 강한 상관관계를 보인다는 가정.
    ///
    /// 베이스 영역(<paramref name="baseRect"/>)이 제공되면, 그 영역 내부의 정적이 아닌
    /// 빨강 픽셀 수를 BaseRedPixels 로 따로 집계한다.
    ///
    /// <paramref name="presenceMask"/> 가 제공되면 — 빨강 픽셀이 staticThreshold 이상
    /// presence 누적된 정적 오브젝트도 Movements / BaseRedPixels 집계에서 제외된다.
    /// outputMask 는 항상 갱신되므로 잔재 표시는 정확하다.
    ///
    /// 부동 소수점·Bitmap 의존성이 없는 순수 정수 연산이라 단위 테스트가 즉시 가능하다.
    /// </summary>
    /// <param name="bgra">현재 프레임 BGRA32 픽셀 (row-major, BGRA 채널 순).</param>
    /// <param name="previousMask">직전 프레임의 빨강 마스크. null이면 첫 프레임(추론 스킵).</param>
    /// <param name="outputMask">이번 프레임의 빨강 마스크를 받을 출력 버퍼.</param>
    /// <param name="width">프레임 폭.</param>
    /// <param name="height">프레임 높이.</param>
    /// <param name="stride">행 간 바이트 간격.</param>
    /// <param name="baseRect">본진 영역. 비우거나 null이면 베이스 집계 비활성.</param>
    /// <param name="presenceMask">픽셀별 presence 값 누적기 (width*height bytes). null이면 정적 필터 비활성.</param>
    /// <param name="minRed">새 빨강 판정의 R 하한 (보통 200).</param>
    /// <param name="minRedKeep">이전 프레임에서 빨강이었던 픽셀의 R 하한 (보통 150).</param>
    /// <param name="maxGreen">빨강 판정의 G 상한 (보통 100).</param>
    /// <param name="maxBlue">빨강 판정의 B 상한 (보통 100).</param>
    /// <param name="cellSize">클러스터 셀 한 변 크기(픽셀).</param>
    /// <param name="maxClusters">최대 Movement 반환 개수.</param>
    /// <param name="minClusterWeight">한 클러스터로 인정할 최소 픽셀 수 (노이즈 필터).</param>
    /// <param name="staticThreshold">이 값 이상 presence면 정적으로 간주해 점 추출에서 제외 (Standard 프리셋 기본 100).</param>
    /// <param name="presenceIncrement">빨강 판정된 프레임에서 추가 (Standard 프리셋 기본 16 → ~100ms 도달).</param>
    /// <param name="presenceDecay">빨강이 아닌 프레임에서 감소 (Standard 프리셋 기본 4 → ~400ms 후 완전 소거).</param>
    // 색상 판정 분기(R 하한 / holdRed(R 하한) × G 상한 × B 상한 × isRed × prevRed) 때문에
    // 복잡도가 높다. 알고리즘이 본질적으로 분기이므로 임계값을 넘긴 것은 정당화된 예외.
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Complexity", "CA1502:Avoid excessive complexity",
        Justification = "Color/cluster thresholds branch by design; tests cover all paths.")]
    public static DeltaResult AnalyzeDeltaBgra(
        ReadOnlySpan<byte> bgra,
        byte[]? previousMask,
        byte[] outputMask,
        int width,
        int height,
        int stride,
        HudRect? baseRect = null,
        byte[]? presenceMask = null,
        byte minRed = DefaultMinRed,
        byte minRedKeep = DefaultMinRedKeep,
        byte maxGreen = DefaultMaxGreen,
        byte maxBlue = DefaultMaxBlue,
        int cellSize = DefaultClusterCellSize,
        int maxClusters = DefaultMaxClusters,
        int minClusterWeight = DefaultMinClusterWeight,
        byte staticThreshold = DefaultStaticThreshold,
        byte presenceIncrement = DefaultPresenceIncrement,
        byte presenceDecay = DefaultPresenceDecay)
    {
        // A short frame returns an empty result before outputMask or presenceMask is written, so
        // both keep their state from the last full frame.
        if (bgra.Length < stride * height)
        {
            return new DeltaResult(0, 0, 0, Array.Empty<MovementPoint>());
        }

        var pixelCount = width * height;
        // Masks hold one byte per pixel (width*height), not one per stride byte.
        if (outputMask.Length < pixelCount)
        {
            throw new ArgumentException("outputMask buffer too small", nameof(outputMask));
        }

        // 안전장치: minRedKeep > minRed 이면 자동 보정.
        if (minRedKeep > minRed) minRedKeep = minRed;

        // A missing or too-short previous mask acts as a first frame. Every pixel is judged
        // against minRed, and nothing counts as newly red.
        var hasPrev = previousMask is not null && previousMask.Length >= pixelCount;
        // A too-short presence mask turns the static filter off without any error.
        var hasPresence = presenceMask is not null && presenceMask.Length >= pixelCount;
        var hasBase = baseRect is not null && !baseRect.IsEmpty;
        var baseX0 = hasBase ? baseRect!.X : 0;
        var baseY0 = hasBase ? baseRect!.Y : 0;
        // End bounds are exclusive, matching HudRect.Contains.
        var baseX1 = hasBase ? baseRect!.X + baseRect.Width : 0;
        var baseY1 = hasBase ? baseRect!.Y + baseRect.Height : 0;

        // Ceiling division gives edge pixels a partial cell. For example, width 100 with cellSize
        // 16 gives 7 columns, and the last one covers x 96..99. cellSize must be positive.
        var cellCols = (width + cellSize - 1) / cellSize;
        var cellRows = (height + cellSize - 1) / cellSize;
        var buckets = new int[cellCols * cellRows];
        var sumX = new int[buckets.Length];
        var sumY = new int[buckets.Length];

        var totalCount = 0;
        var newlyRedCount = 0;
        var baseRedCount = 0;

        for (var y = 0; y < height; y++)
        {
            var rowStart = y * stride;
            var rowCellBase = (y / cellSize) * cellCols;
            var inBaseRow = hasBase && y >= baseY0 && y < baseY1;

            for (var x = 0; x < width; x++)
            {
                var offset = rowStart + x * 4;
                var pixelIndex = y * width + x;
                var rVal = bgra[offset + 2];
                var gVal = bgra[offset + 1];
                var bVal = bgra[offset + 0];

                var isRedCandidate = gVal <= maxGreen && bVal <= maxBlue;
                var prevRed = hasPrev && previousMask![pixelIndex] == 1;
                // Hysteresis: a pixel that was red last frame stays red down to minRedKeep (150 by
                // default). Without it, R wobbling around minRed would toggle the pixel and fire
                // fresh movements.
                var isRed = isRedCandidate && (prevRed ? rVal >= minRedKeep : rVal >= minRed);

                // Written for every pixel, static or not, so this buffer can serve as the next
                // frame's previousMask.
                outputMask[pixelIndex] = (byte)(isRed ? 1 : 0);

                // presence 누적/감소 — 픽셀의 정적 여부 판정에 사용.
                var isStatic = false;
                if (hasPresence)
                {
                    var presence = presenceMask![pixelIndex];
                    if (isRed)
                    {
                        // Saturates at 255. With Standard (16 per red frame, threshold 100),
                        // presence is 96 after 6 frames and 112 on the 7th, which makes the pixel
                        // static.
                        presence = (byte)Math.Min(255, presence + presenceIncrement);
                    }
                    else if (presence > presenceDecay)
                    {
                        // With Standard decay 4, it takes 25 non-red frames to bring 100 down to
                        // 0, and 64 frames from a full 255.
                        presence -= presenceDecay;
                    }
                    else
                    {
                        // Setting 0 here keeps the byte subtraction from wrapping.
                        presence = 0;
                    }
                    presenceMask![pixelIndex] = presence;
                    // A staticThreshold of 0 marks every pixel static, which empties Movements and
                    // BaseRedPixels.
                    isStatic = presence >= staticThreshold;
                }

                if (isRed)
                {
                    // Counted before the static test.
                    totalCount++;
                    if (inBaseRow && x >= baseX0 && x < baseX1 && !isStatic)
                    {
                        baseRedCount++;
                    }
                    // Only red-after-not-red transitions feed clusters. A pixel that stays red
                    // contributes once, on the frame it appeared.
                    if (hasPrev && !prevRed && !isStatic)
                    {
                        newlyRedCount++;
                        var cellIndex = rowCellBase + (x / cellSize);
                        buckets[cellIndex]++;
                        // A cell holds at most cellSize² pixels, so the coordinate sums stay
                        // small.
                        sumX[cellIndex] += x;
                        sumY[cellIndex] += y;
                    }
                }
            }
        }

        IReadOnlyList<MovementPoint> movements;
        // Skips cluster extraction when nothing newly appeared.
        if (newlyRedCount == 0 || maxClusters <= 0)
        {
            movements = Array.Empty<MovementPoint>();
        }
        else
        {
            var clusters = new List<MovementPoint>();
            for (var i = 0; i < buckets.Length; i++)
            {
                var w = buckets[i];
                // Cells lighter than minClusterWeight are dropped. The default of 2 discards lone
                // pixels as noise.
                if (w < minClusterWeight) continue;
                // The integer centroid truncates: pixels at x 3 and 4 give 3.
                var cx = sumX[i] / w;
                var cy = sumY[i] / w;
                clusters.Add(new MovementPoint(cx, cy, w));
            }
            // Heaviest first. List.Sort is unstable, so clusters of equal weight have no fixed
            // order.
            clusters.Sort((a, b) => b.Weight.CompareTo(a.Weight));
            if (clusters.Count > maxClusters)
            {
                // Keeps only the maxClusters heaviest.
                clusters.RemoveRange(maxClusters, clusters.Count - maxClusters);
            }
            movements = clusters;
        }

        return new DeltaResult(totalCount, newlyRedCount, baseRedCount, movements);
    }
}
