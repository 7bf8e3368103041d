internal static partial class CryptoUtil
{
    /// <summary>
    /// The ending of the name of an assembly's embedded licence resource.
    /// </summary>
    internal const string CodeResourceMarker = ".licenses";
}
