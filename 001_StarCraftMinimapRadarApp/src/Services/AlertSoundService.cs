using System.Media;

namespace StarCraftMinimapRadar.App.Services;

/// <summary>
/// 마이니맵 경보 신호음.
/// 짧은 시간 안에 너무 자주 알림이 울리지 않도록 디바운스합니다 — 기본 2초.
/// 새 의존성을 추가하지 않고 Windows 의 내장 `SystemSounds.Exclamation` 을 사용합니다.
/// </summary>
public sealed class AlertSoundService
{
    private DateTime _lastPlayedAt = DateTime.MinValue;

    /// <summary>알림 사이 최소 간격 — 너무 자주 들리면 관전자가 진지하게 받아들이지 않게 됩니다.</summary>
    public TimeSpan MinInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>오디오 재생 전체를 끄고 싶을 때.</summary>
    public bool Enabled { get; set; } = true;

    public void PlayCritical()
    {
        if (!Enabled)
        {
            return;
        }

        var now = DateTime.UtcNow;
        // Calls inside MinInterval are dropped, not queued. Calls at 0 s, 1.5 s and 2.1 s play at
        // 0 s and 2.1 s.
        if (now - _lastPlayedAt < MinInterval)
        {
            return;
        }
        // The timestamp is set before playing, so a failed play still starts the interval.
        _lastPlayedAt = now;

        try
        {
            SystemSounds.Exclamation.Play();
        }
        catch
        {
            // Headless / silent build (e.g. CI) — non-fatal.
        }
    }
}
