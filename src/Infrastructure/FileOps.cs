using System.IO;
using System.Text;

namespace SpeakLord.Infrastructure;

public static class FileOps
{
    /// <summary>
    /// Writes UTF-8 without BOM to a temporary file beside the target and moves it over the
    /// target, so a reader never sees half a file.
    /// </summary>
    public static void WriteAllTextAtomic(string path, string contents)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(dir);
        var temp = Path.Combine(dir, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temp, contents, new UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
