namespace Drasalix.Core.Ir;

/// <summary>An element that groups other elements.</summary>
public sealed class GroupElement : Element
{
    /// <summary>Gets or sets the grouped child elements.</summary>
    public List<Element> Children { get; set; } = new();
}
