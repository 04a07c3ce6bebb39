using Avalonia.Input;

namespace Drasalix.App;

/// <summary>The canvas's cursors over an object: an open hand to show it can be moved, and the
/// move cursor while it is being dragged.</summary>
public static class HandCursors
{
    public static readonly Cursor Open = new(StandardCursorType.Hand);
    public static readonly Cursor Closed = new(StandardCursorType.SizeAll);
}
