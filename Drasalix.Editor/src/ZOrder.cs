namespace Drasalix.Editor;

/// <summary>Stacking position of a frame among the page's peers.</summary>
public enum ZOrder
{
    /// <summary>
    /// Front and back moves jump to an end of the stack; the other two move one step among peers.
    /// </summary>
    BringToFront,
    BringForward,
    SendBackward,
    SendToBack,
}
