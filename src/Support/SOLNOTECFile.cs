using System.Collections.Generic;
using System.IO;
using System.Linq;
using SOLNOTEC.License;

namespace SOLNOTEC.Support
{
  /// <summary>
  /// Small file helpers for flag folders; exceptions go to the caller.
  /// </summary>

  public static class SOLNOTECFile
  {
    public static void EnsureDirectory(string dir)
    {
      Directory.CreateDirectory(dir);
    }

    public static List<string> List(string dir, string pattern) //* file names, not paths; cAll for every file
    {
      string b = pattern == SOLNOTECLicensePaths.cAll ? "*" : pattern;
      return Directory.GetFiles(dir, b).Select(Path.GetFileName).ToList();
    }

    public static bool Exists(string dir, string name)
    {
      return File.Exists(Path.Combine(dir, name));
    }

    public static void WriteAtomic(string dir, string name, string text) //* whole file or nothing
    {
      string b = Path.Combine(dir, name);
      string g = b + ".tmp";
      // Written beside the target, then moved over it, so a reader finds the old or the new text,
      // never part of it.
      File.WriteAllText(g, text);
      File.Move(g, b, true);
    }

    public static void Delete(string dir, string name)
    {
      // A file that is not there is not an error.
      File.Delete(Path.Combine(dir, name));
    }
  }
}
