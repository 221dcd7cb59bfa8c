/*
 * Writes text export files as UTF-8 into a Downloads folder under the user's profile directory and
 * reports the path written.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace ElriRia.SensorTerminal.Services;

public static class FileExportHelper
{
    /// <summary>
    /// Returns (false, null) when that folder does not exist or the write throws, and errors are
    /// only logged. An existing file with the same name is overwritten.
    /// </summary>
    public static async Task<(bool Success, string Path)> SaveFileToDeviceAsync(string fileName, string content)
    {
        try
        {
            // Attempt a direct save to the user's Downloads folder
            var userDownloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(userDownloads))
            {
                string destFile = Path.Combine(userDownloads, fileName);
                await File.WriteAllTextAsync(destFile, content, Encoding.UTF8);
                return (true, destFile);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FileExportHelper] Windows direct save error: {ex.Message}");
        }

        return (false, null);
    }
}
