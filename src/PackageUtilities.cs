/*
 * Adds a ZipArchive lookup that returns the first entry, in archive order, whose full name matches
 * ignoring case, or null when none does.
 */
using System.IO.Compression;

namespace Zalmerio.FctTool.Core
{
    internal static class PackageUtilities
    {
        internal static ZipArchiveEntry GetEntryOrdinalIgnoreCase(this ZipArchive archive, string entryName)
        {
            foreach (ZipArchiveEntry file in archive.Entries)
            {
                if (string.Equals(file.FullName, entryName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return file;
                }
            }
            return null;
        }
    }
}
