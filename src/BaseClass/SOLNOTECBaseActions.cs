using System;

namespace SOLNOTEC.BaseClass
{
  /// <summary>
  /// Base of every driver: its address, link state and the callbacks it reports through.
  /// </summary>

  public class SOLNOTECBaseActions : IDisposable
  {
    public Action<string> onConsole = null; //* internal event
    public Action<string> onError = null; //* device or link error
    public Action<string, Exception> onException = null; //* internal issue
    public Action<SOLNOTECBaseDevice> onAdd = null; //* device built
    public Action<SOLNOTECBaseDevice> onUpdate = null; //* device changed
    public Action onInvalidIP = null; //* address is no IP address

    public string Address { get; protected set; } = string.Empty;

    public bool isOnline { get; protected set; } = false;

    public virtual string FirmwareVersion => string.Empty;

    public virtual void Dispose()
    {
    }
  }
}
