/*
 * Sealed exception whose only constructor forwards a caller-supplied message to Exception, keeping
 * no inner exception.
 */
namespace Drasalix.Core.Licensing;

public sealed class LicenseRequiredException : Exception
{
    public LicenseRequiredException(string message) : base(message) { }
}
