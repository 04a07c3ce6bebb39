using Drasalix.Core.Ir;

namespace Drasalix.Core.Engine;

/// <summary>
/// Converts image resources into a form the writers can paint.
/// The interface is placed in Core so the engine can negotiate without
/// taking a vendor dependency.
/// </summary>
public interface IImageConverter
{
    /// <summary>
    /// Checked before Convert; the engine offers a resource only to a converter that accepts its
    /// MIME type.
    /// </summary>
    bool CanConvert(string mimeType);

    /// <summary>Returns the converted resource.</summary>
    Resource Convert(Resource input);
}
