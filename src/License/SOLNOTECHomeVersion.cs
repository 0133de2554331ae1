/*
 * Reads the control system firmware version by running the Build console command and matching its
 * reply, then caches the result for later calls. version and atLeast both take one lock and call
 * Work. Work queries only while nothing has been found and gives up after three attempts, whether
 * those attempts failed to match or threw.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{

  /// <summary>
  /// Parse the Build console response to return the firmware version, or empty string.
  /// </summary>

  public static class SOLNOTECHomeVersion
  {

    //*
    //* public API
    //*

    public static Action<string> onConsole = null; //* internal event
    public static Action<string, Exception> onException = null; //* internal issue

    public static string version()
    {
      onConsole?.Invoke("HomeVersion.version");
      lock (cAccess)
      {
        Work();
        return cVersion;
      }
    }

    public static bool atLeast(int major, int minor, bool unknown = false)
    {
      onConsole?.Invoke("HomeVersion.atLeast " + major + "." + minor);
      lock (cAccess)
      {
        Work();
        // While no version has been found, the caller's default decides: atLeast(3, 0) returns
        // false unless unknown is passed as true.
        if (cVersion == string.Empty) return unknown;
        return (cMajor > major) || (cMajor == major && cMinor >= minor);
      }
    }

    //*
    //* Private
    //*

    private static readonly object cAccess = new object();
    private static string cVersion = string.Empty;
    private static int cMajor = 0, cMinor = 0;
    private static int cTried = 0;

    private static void Work()
    {
      bool unknown = cVersion == string.Empty;
      if (!unknown) return;

      if (cTried >= 3) return;
      cTried++;

      onConsole?.Invoke("HomeVersion.Work " + cTried);
      try
      {
        string response = string.Empty;
        bool ok = CrestronConsole.SendControlSystemCommand("Build", ref response);
        Match m = FromBuild(response);
        onConsole?.Invoke("HomeVersion.Work " + ok + "/" + m.Success);
        if (!m.Success) return;

        // Group 1 is the leading digit, so a reply containing <3.1234.5 OS gives cVersion "3",
        // cMajor 1234 and cMinor 5, and atLeast compares cMajor and cMinor.
        cMajor = int.Parse(m.Groups[2].Value);
        cMinor = int.Parse(m.Groups[3].Value);
        cVersion = m.Groups[1].Value;
      }
      catch (Exception x)
      {
        onException?.Invoke("cHomeVersion.Work", x);
      }
      return;
    }

    private static Match FromBuild(string b) //* first matching pattern, else Match.Empty
    {
      onConsole?.Invoke("HomeVersion.FromBuild");

      Match m = Match.Empty;
      // Patterns are tried in order and the first success wins; a null reply is treated as empty
      // and yields Match.Empty.
      foreach (string s in new[] { @"<(3).(\d{3,4}).(\d) OS", @"<(1)-(\d{1,5}).(\d+).(\d+) SW" })
      {
        m = Regex.Match((b ?? string.Empty), s);
        if (m.Success) break;
      }

      return m;
    }
  }
}
