/*
 * Starts Windows shell actions through shell execute. One opens Explorer with a given path
 * selected. The other opens a URL or path with its default handler.
 */
using System.Diagnostics;

namespace MisaZa.Utils;

internal class ShellUtils
{
    public static void RevealInExplorer(string fullPath)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = "/select,\"" + fullPath + "\"",
            UseShellExecute = true
        };
        Process.Start(psi);
    }

    public static void OpenLink(string url)
    {
        var psi = new ProcessStartInfo(url)
        {
            UseShellExecute = true
        };
        Process.Start(psi);
    }
}
