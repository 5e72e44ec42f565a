// A portal's hole: width across Right and height along Up, in metres. Pure data, no Unity.
namespace PortalGun.Core;

public readonly struct PortalSize
{
    public readonly float Width, Height;
    public PortalSize(float width, float height)
    {
        Width = width; Height = height;
    }

    // Scale 1 is the reference hole of 64 × 112 units at 0.01906 m a unit (128 u = 2.44 m), about 1.22 × 2.13 m.
    public static PortalSize Default(float scale) => new(1.22f * scale, 2.13f * scale);

    public override string ToString() => $"{Width:F2}x{Height:F2}";
}
