using System;
using System.Threading;

namespace SOLNOTEC.Support
{
  /// <summary>
  /// Watches one flag file while started and tells when it appears or goes away.
  /// </summary>

  public class SOLNOTECFileFlag : IDisposable
  {
    public const int cPollMilliseconds = 500;

    public Action<bool> onChanged = null; //* flag set or cleared
    public Action<string, Exception> onException = null; //* internal issue

    private readonly string cFolder, cName;
    private readonly object cAccess = new object();
    private Timer cTimer = null;
    private bool cSet = false;

    public SOLNOTECFileFlag(string folder, string name)
    {
      cFolder = folder;
      cName = name;
    }

    public bool isSet //* the file exists
    {
      get { return cSet; }
    }

    public void Start() //* first look now, then every cPollMilliseconds
    {
      // Looks once before returning, so isSet is current when Start ends; a file already there
      // reports onChanged(true).
      check(null);
      cTimer = new Timer(check, null, cPollMilliseconds, cPollMilliseconds);
    }

    public void Dispose()
    {
      cTimer?.Dispose();
      cTimer = null;
    }

    private void check(object state)
    {
      // Timer callbacks can overlap when a look takes long; the lock keeps each change reported
      // once and in order.
      lock (cAccess)
      {
        try
        {
          bool b = SOLNOTECFile.Exists(cFolder, cName);
          if (b == cSet) return;
          cSet = b;
          onChanged?.Invoke(b);
        }
        catch (Exception e) { onException?.Invoke("SOLNOTECFileFlag " + cName, e); }
      }
    }
  }
}
