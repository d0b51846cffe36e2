/*
 * Integer screen rectangle; a non-positive width or height makes it empty.
 */
namespace StarCraftMinimapRadar.Core.Models;

public sealed record HudRect(int X, int Y, int Width, int Height)
{
    public static readonly HudRect Empty = new(0, 0, 0, 0);

    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// Half-open bounds: X=10, Width=5 contains x 10 to 14.
    /// </summary>
    public bool Contains(int x, int y) =>
        x >= X && x < X + Width && y >= Y && y < Y + Height;
}
