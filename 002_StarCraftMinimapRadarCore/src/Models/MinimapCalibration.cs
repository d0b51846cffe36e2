namespace StarCraftMinimapRadar.Core.Models;

/// <summary>
/// 사용자가 SC2 창에서 드래그로 잡은 미니맵 영역.
/// <para>
/// 미니맵 경계는 사각형 <see cref="Rect"/>이며, 그 안쪽 전체를 "유효 픽셀"로 다룬다.
/// </para>
/// </summary>
public sealed class MinimapCalibration
{
    /// <summary>
    /// 렌더 프레임에서의 미니맵 바인딩 박스 = (X, Y, Width, Height).
    /// 드래그 결과로 채워진다.
    /// </summary>
    public HudRect Rect { get; set; } = HudRect.Empty;

    /// <summary>
    /// 본진(엔진/사령부/해처리)을 둘러싼 바운딩 박스.
    /// 이 영역 내부의 빨강 픽셀은 본진 영역 신호로 따로 집계된다.
    /// 비어 있으면 베이스 게이팅 비활성.
    /// </summary>
    public HudRect BaseRect { get; set; } = HudRect.Empty;

    /// <summary>
    /// 자기 플레이어가 빨강 색상인지. 사용자가 명시 설정하며 기본값은 false.
    /// </summary>
    public bool PlayerIsRed { get; set; }

    /// <summary>
    /// Only size matters. A rect with positive width and height counts as configured at any
    /// position; a zero or negative size does not.
    /// </summary>
    public bool IsConfigured => !Rect.IsEmpty;
    public bool BaseConfigured => !BaseRect.IsEmpty;
}
