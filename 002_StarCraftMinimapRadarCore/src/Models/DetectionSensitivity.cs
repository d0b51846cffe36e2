namespace StarCraftMinimapRadar.Core.Models;

/// <summary>
/// UI 노출 세 가지 민감도.
/// </summary>
public enum DetectionSensitivity
{
    /// <summary>민감도 높음.</summary>
    Sensitive,

    /// <summary>민감도 표준.</summary>
    Balanced,

    /// <summary>민감도 낮음 — 오탐 최소화.</summary>
    Conservative
}
