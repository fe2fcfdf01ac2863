/*
 * Registers code-page encodings at module load so legacy code pages resolve.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace ObvaVia.Patch;

internal static class EncodingSetup
{
    [ModuleInitializer]
    internal static void Register() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
}
