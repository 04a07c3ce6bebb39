/*
 * Enumerations listing object alignment and distribution modes and caret movement commands.
 */
namespace Drasalix.Editor;

public enum AlignMode { Left, Center, Right, Top, Middle, Bottom, DistributeHorizontally, DistributeVertically }

public enum CaretMove
{
  Left, Right, Up, Down, LineStart, LineEnd, StoryStart, StoryEnd, WordLeft, WordRight, ParaUp, ParaDown,
}
