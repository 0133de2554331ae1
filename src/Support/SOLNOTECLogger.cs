using System;

namespace SOLNOTEC.Support
{
  /// <summary>
  /// Hands logged messages to displayMessage while started; drops them while stopped.
  /// </summary>

  public class SOLNOTECLogger
  {
    public Action<string> displayMessage = null; //* where messages go

    private volatile bool cStarted = false;

    public void Start()
    {
      cStarted = true;
    }

    public void Stop()
    {
      cStarted = false;
    }

    public void Log(string message)
    {
      if (cStarted) displayMessage?.Invoke(message);
    }
  }
}
