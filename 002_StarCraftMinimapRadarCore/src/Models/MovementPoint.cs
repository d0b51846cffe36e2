namespace StarCraftMinimapRadar.Core.Models;

/// <summary>
/// 프레임 간 차이에서 검출된 "새로 등장한 적 픽셀" 클러스터.
/// 픽셀 색만으로는 부동(static) 자원·기지 객체와 이동 중인 유닛을 구분할 수 없으므로
/// 연속 프레임의 빨강 마스크 변화를 통해 움직임을 간접 추정한다.
/// </summary>
public sealed record MovementPoint(int X, int Y, int Weight);
