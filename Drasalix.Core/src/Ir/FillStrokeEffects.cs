using System.Text.Json.Serialization;

namespace Drasalix.Core.Ir;

/// <summary>Lettering outline effect for a text run.</summary>
/// <param name="Color">The outline color.</param>
/// <param name="WidthPt">The outline width in points.</param>
/// <param name="Opacity">The opacity, 0 fully transparent to 1 fully opaque.</param>
public sealed record LetterOutline(Color Color, double WidthPt, double Opacity = 1.0);

/// <summary>Lettering drop shadow effect for a text run.</summary>
/// <param name="Color">The shadow color.</param>
/// <param name="OffsetX">The horizontal offset in points.</param>
/// <param name="OffsetY">The vertical offset in points.</param>
/// <param name="BlurPt">The blur in points.</param>
/// <param name="Opacity">The opacity, 0 fully transparent to 1 fully opaque.</param>
public sealed record LetterShadow(Color Color, double OffsetX, double OffsetY, double BlurPt, double Opacity = 1.0);
