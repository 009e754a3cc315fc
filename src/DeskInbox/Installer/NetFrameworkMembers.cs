using System.IO;
using System.IO.Compression;
using System.Reflection;

// In this namespace, so that every file that names Application and HighDpiMode through
// "using System.Windows.Forms" finds these members as it would on modern .NET.
namespace System.Windows.Forms;

/// <summary>
/// The DPI modes that <c>Application.SetHighDpiMode</c> takes; only the mode this program asks for.
/// </summary>
internal enum HighDpiMode
{
    PerMonitorV2 = 3
}

/// <summary>
/// Members of modern .NET that .NET Framework 4.8 lacks, written as extension members on the types
/// the callers name so that their lines build unchanged for net48.
/// </summary>
internal static class NetFrameworkMembers
{
    extension(Environment)
    {
        /// <summary>
        /// The running program's file. The entry assembly's path is used because under Mono the
        /// process itself is the mono binary.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(ZipFile)
    {
        /// <summary>
        /// Extracts every entry under <paramref name="destinationDirectoryName"/>, creating
        /// sub-folders, and replaces files that exist when <paramref name="overwriteFiles"/> is true.
        /// </summary>
        public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, bool overwriteFiles)
        {
            using ZipArchive archive = ZipFile.OpenRead(sourceArchiveFileName);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string path = Path.Combine(destinationDirectoryName, entry.FullName);
                // An entry without a file name stands for a folder.
                if (entry.Name.Length == 0)
                {
                    Directory.CreateDirectory(path);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entry.ExtractToFile(path, overwriteFiles);
            }
        }
    }

    extension(Application)
    {
        /// <summary>
        /// .NET Framework cannot switch the DPI mode at run time, so this reports that it did not.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}
