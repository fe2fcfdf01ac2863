using System.IO;
using System.Net.Http;

namespace ObvaVia.Services;

// What the user should try for a given failure.
internal sealed record ErrorHelpEntry(
    string Title,
    string Cause,
    IReadOnlyList<string> Steps);

// Turns a failure into something a non-technical player can act on. The
// exception message alone ("A task was canceled", an HResult number) says
// nothing about whether to retry, switch networks, or reinstall.
internal static class ErrorHelp
{
    // ERROR_DISK_FULL / ERROR_HANDLE_DISK_FULL. A full drive raises IOException;
    // nothing in .NET's message makes it recognisable as one without the code.
    private const int DiskFull = unchecked((int)0x80070070);
    private const int HandleDiskFull = unchecked((int)0x80070027);

    public static string KeyFor(Exception ex) => ex switch
    {
        // A status code means the server answered and refused; without one
        // the request never got through.
        HttpRequestException { StatusCode: not null } => "http_status",
        TaskCanceledException or TimeoutException => "transport",
        HttpRequestException => "transport",
        IOException when ex.HResult is HandleDiskFull or DiskFull => "disk_full",
        IOException io when io.Message.Contains("in use", StringComparison.OrdinalIgnoreCase)
            => "files_in_use",
        InvalidDataException => "files_check",
        _ => "general",
    };

    public static ErrorHelpEntry For(string key)
    {
        // An unknown key would name a section that does not exist, undoing the
        // guarantee that every failure says something a normal player can act on.
        if (Loc.Get($"Help_{key}_Title") == $"Help_{key}_Title") key = "general";
        var steps = new List<string>();
        // Steps are numbered from 1 and stop at the first gap, so Step1, Step2 and Step4 show only
        // two steps.
        for (int i = 1; ; i++)
        {
            var step = $"Help_{key}_Step{i}";
            var text = Loc.Get(step);
            if (text == step) break;
            steps.Add($"{i}.  {text}");
        }
        return new ErrorHelpEntry(Loc.Get($"Help_{key}_Title"), Loc.Get($"Help_{key}_Cause"), steps);
    }
}
