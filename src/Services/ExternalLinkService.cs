/*
 * Hands a non-blank URL or path to the Windows shell, which opens it with the registered default
 * program.
 */
using System.Diagnostics;

namespace TorroVio.Services;

public static class ExternalLinkService
{
    public static void Open(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
