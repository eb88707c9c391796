/*
 * Immutable holder that pairs an extension object with two flags, all set once in the constructor.
 */
namespace MiroDor.Certificates;

internal class ExtensionInfo
{
    private object extensionType;
    private bool isCritical;
    private bool extendedKeyUsage;

    public ExtensionInfo(object extension, bool critical, bool extKeyUsage)
    {
        extensionType = extension;
        isCritical = critical;
        extendedKeyUsage = extKeyUsage;
    }

    /// <summary>
    /// Typed as object, so callers must cast to whatever type they stored.
    /// </summary>
    public object ExtensionType
    {
        get { return extensionType; }
    }

    public bool ExtendedKeyUsage
    {
        get { return extendedKeyUsage; }
    }
}
