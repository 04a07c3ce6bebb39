/*
 * Text alignment and wrap options; several names are aliases of others.
 */
namespace Drasalix.Core.Ir;

public enum TextAlign { Left, Center, Right, Justify, Start = Left, End = Right }

public enum VerticalAlign { Top, Middle, Bottom }

public enum WrapMode { None, Around, TopBottom, TopAndBottom = TopBottom, none = None }
