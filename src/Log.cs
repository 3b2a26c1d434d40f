/*
 * Appends timestamped lines to a log file under the user's application data and swallows every
 * error, so logging never throws. The file also declares a source-generated JSON context for
 * LicenseToken.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OneMouse.Core;

[JsonSerializable(typeof(LicenseToken))]
internal partial class LicenseJson : JsonSerializerContext { }

public static class Log
{
    static readonly object Lock = new();
    public static string PathName { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeskLinke", "desklinke.log");

    public static void Write(string message)
    {
        try
        {
            // The lock keeps writers in this process from interleaving lines or rotating the file
            // mid-write.
            lock (Lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
                var info = new FileInfo(PathName);
                // Past 1,000,000 bytes the file replaces any earlier .old copy, so at most two
                // files are kept.
                if (info.Exists && info.Length > 1_000_000) File.Move(PathName, PathName + ".old", true);
                File.AppendAllText(PathName, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
