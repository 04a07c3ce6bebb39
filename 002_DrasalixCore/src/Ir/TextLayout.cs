namespace Drasalix.Core.Ir;

/// <summary>
/// Justify spreads words across the full line width.
/// </summary>
public enum TextAlign { Left, Center, Right, Justify }

public enum VerticalAlign { Top, Middle, Bottom }

public enum WrapMode { None, Around, TopBottom }
