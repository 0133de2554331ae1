using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.BaseClass
{
  /// <summary>
  /// The driver that owns a device's button lists and hands in the board they are drawn on.
  /// </summary>

  public interface ICPLLCOwner
  {
    string Name { get; }
    CPLLCSDKExtensionUIBoard uiBoard { get; }
  }
}
