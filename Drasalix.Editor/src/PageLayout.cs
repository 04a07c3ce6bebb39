/*
 * Records describing sheets made of slots, each of which may place one document page at a given
 * position, size, scale and rotation.
 */
using System.Collections.Generic;
using Drasalix.Core.Ir;

namespace Drasalix.Editor;

public sealed record PageRef(PubDocument Doc, Page Page);

public sealed record Slot(PageRef? Page, float X, float Y, float Width, float Height, float Scale, bool Rotated = false);

public sealed record Sheet(float Width, float Height, List<Slot> Slots, bool IsBack = false, bool FoldLine = false);
