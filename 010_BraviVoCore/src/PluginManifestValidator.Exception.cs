namespace BraviVo.Core;

public static partial class PluginManifestValidator
{
    internal sealed partial class PluginManifestException
    {
        /// <summary>
        /// Code "A" with detail "b" gives the message "A: b". Code keeps the code alone for
        /// matching.
        /// </summary>
        public PluginManifestException(string code, string detail) : base(code + ": " + detail)
        {
            Code = code;
            Detail = detail;
        }
    }
}
