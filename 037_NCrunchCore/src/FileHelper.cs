/*
 * Clears the read-only flag on an existing file by resetting all its attributes to Normal. A
 * missing path is left untouched.
 */
using System.IO;

namespace nCrunch.Core;

public static class FileHelper
{
    public static void EnsureFileIsNotReadOnly(string filePath)
    {
        if (File.Exists(filePath) && (File.GetAttributes(filePath) & FileAttributes.ReadOnly) != 0)
        {
            File.SetAttributes(filePath, FileAttributes.Normal);
        }
    }
}
