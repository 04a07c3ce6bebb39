/*
 * Lists the editing tools, each pinned to a fixed numeric value.
 */
namespace Drasalix.App;

public enum Tool
{
    Select = 0,
    TextBox = 1,
    Shape = 2,
}
