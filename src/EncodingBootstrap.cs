using System.Runtime.CompilerServices;
using System.Text;

namespace basictranscription_csharp
{
    // Registers the code-pages encoding provider when the module loads, so
    // Encoding.GetEncoding can return legacy code pages such as 1252 and 936.
    internal static class EncodingBootstrap
    {
        /// <summary>
        /// Runs once when the module loads, before any code in it can request a code-page encoding.
        /// </summary>
        [ModuleInitializer]
        internal static void Register() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }
}
