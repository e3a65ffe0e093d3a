/*
 * Builds process start settings that run explorer.exe directly, without the shell, either to
 * select a file or to open a folder, after checking the path.
 */
using System.Diagnostics;
using System.IO;

namespace Taltelin.App.Services;

/// <summary>Bouwt veilige Windows Explorer-aanroepen zonder shell-geïnterpoleerde opdrachten.</summary>
internal static class FileExplorer
{
   internal static ProcessStartInfo CreateSelectFileStartInfo(string filePath)
   {
      ValidatePath(filePath);
      return new ProcessStartInfo("explorer.exe")
      {
         Arguments = "/select,\"" + filePath + "\"",
         UseShellExecute = false,
      };
   }

   internal static ProcessStartInfo CreateOpenFolderStartInfo(string folderPath)
   {
      ValidatePath(folderPath);
      return new ProcessStartInfo("explorer.exe")
      {
         UseShellExecute = false,
         ArgumentList = { folderPath },
      };
   }

   private static void ValidatePath(string path)
   {
      // Relative, drive-relative and root-relative paths, and any with a double quote, throw
      // ArgumentException.
      if (!Path.IsPathFullyQualified(path) || path.Contains('"'))
         throw new ArgumentException("Ongeldig bestandspad.", nameof(path));
   }
}
