namespace StarCraftMinimapRadar.Core.Alerts;

/// <summary>
/// PixelCount is the number of red pixels that triggered the alert.
/// </summary>
public sealed record MinimapAlert(
    MinimapAlertKind Kind,
    int PixelCount,
    string Message,
    AlertSeverity Severity);

public enum MinimapAlertKind
{
    /// <summary>적 유닛(또는 감시 대상)이 순간이동 — 이탈/교전 진입.</summary>
    EnemyMovement,

    /// <summary>감시 대상(적)이 본진 영역까지 침범 — 위험.</summary>
    BaseProximity
}

public enum AlertSeverity { Warning, Critical }
