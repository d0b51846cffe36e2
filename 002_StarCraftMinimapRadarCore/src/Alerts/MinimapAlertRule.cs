using StarCraftMinimapRadar.Core.Models;

namespace StarCraftMinimapRadar.Core.Alerts;

/// <summary>
/// 미니맵 스냅샷에서 위험 신호를 감지해 알림을 발행.
/// 같은 종류 알림은 쿨다운 내 반복 방지.
/// </summary>
public sealed class MinimapAlertRule
{
    /// <summary>순간 이동 규모(픽셀) — 이 수치 이상이면 경고.</summary>
    public int MovementThreshold { get; init; } = 4;

    /// <summary>본진 진입 히스테리시스.</summary>
    public int BaseEnterThreshold { get; init; } = 3;
    /// <summary>
    /// Exit threshold sits below the enter threshold, so counts hovering between 2 and 3 don't
    /// toggle the state; with defaults, entry needs 3+ pixels and exit needs 1 or fewer.
    /// </summary>
    public int BaseExitThreshold { get; init; } = 1;

    /// <summary>같은 종류 알림 재발행 쿨다운.</summary>
    public TimeSpan MovementCooldown { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>본진 침범 위험 알림 활성화.</summary>
    public bool BaseAlertEnabled { get; init; }

    /// <summary>
    /// MinValue makes the first qualifying snapshot pass the cooldown check immediately.
    /// </summary>
    private DateTime _lastMovementAlertAt = DateTime.MinValue;
    private bool _enemyInBase;

    public IReadOnlyList<MinimapAlert> Evaluate(MinimapSnapshot snap)
    {
        var results = new List<MinimapAlert>(2);

        // 1) 적 유닛 순간 이동 (쿨다운 + 임계)
        if (snap.NewlyRedPixels >= MovementThreshold &&
            snap.CapturedAt - _lastMovementAlertAt >= MovementCooldown)
        {
            // Cooldown restarts only when an alert fires; suppressed snapshots don't extend it.
            _lastMovementAlertAt = snap.CapturedAt;
            results.Add(new MinimapAlert(
                MinimapAlertKind.EnemyMovement,
                snap.NewlyRedPixels,
                $"⚠ 미니맵 적 이동 감지 (+{snap.NewlyRedPixels} 픽셀)",
                AlertSeverity.Warning));
        }

        // 2) 본진 침범 (히스테리시스)
        if (BaseAlertEnabled)
        {
            // Critical fires once per entry; it repeats only after the count drops to the exit
            // threshold.
            if (!_enemyInBase && snap.BaseRedPixels >= BaseEnterThreshold)
            {
                _enemyInBase = true;
                results.Add(new MinimapAlert(
                    MinimapAlertKind.BaseProximity,
                    snap.BaseRedPixels,
                    $"🚨 적이 본진 라인을 넘었습니다! ({snap.BaseRedPixels} 픽셀)",
                    AlertSeverity.Critical));
            }
            else if (_enemyInBase && snap.BaseRedPixels <= BaseExitThreshold)
            {
                _enemyInBase = false;
            }
        }

        return results;
    }

    /// <summary>
    /// Clears cooldown and in-base state so the next snapshot is judged fresh.
    /// </summary>
    public void Reset()
    {
        _lastMovementAlertAt = DateTime.MinValue;
        _enemyInBase = false;
    }
}
