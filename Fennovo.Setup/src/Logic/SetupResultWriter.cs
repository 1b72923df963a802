using System;
using System.IO;
using System.Security;

namespace Fennovo.Setup.Logic;

/// <summary>Writes the result file for the app's updater; a failure is reported, never thrown.</summary>
internal static class SetupResultWriter
{
    public static bool TryWrite(string path, string text, out string failure)
    {
        try
        {
            File.WriteAllText(path, text);
            failure = string.Empty;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException or ArgumentException or NotSupportedException)
        {
            failure = exception.Message;
            return false;
        }
    }
}
