using System;
using System.IO;

namespace Headliner.Host;

// A built-in bit is remembered as "builtin:<filename>". The prefix must be
// resolved before the path is used as a real file path.
public static class BitFiles
{
    // The text shown in the file box.
    public static string Show(string path)
        => path.StartsWith("builtin:")
            ? "Comes with Headliner (" + path.Substring(8) + "). Locate to replace it."
            : path;

    // The full path a bit's Path resolves to.
    public static string ResolveSound(string path)
        => path.StartsWith("builtin:")
            ? Path.Combine(AppContext.BaseDirectory, "Bits", path.Substring(8))
            : path;
}
