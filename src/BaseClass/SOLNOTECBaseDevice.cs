using SOLNOTEC.BaseClass.EntityModel;

namespace SOLNOTEC.BaseClass
{
  /// <summary>
  /// One device a driver shows; Capabilities holds what its kind has.
  /// </summary>

  public class SOLNOTECBaseDevice
  {
    public string ID = string.Empty;
    public string Name = string.Empty;
    public string Manufacturer = string.Empty;
    public string Model = string.Empty;
    public string Address = string.Empty;
    public string FirmwareVersion = string.Empty;
    public bool isAvailable = true; //* until the driver marks it otherwise

    public SOLNOTECCapabilities Capabilities { get; } = new SOLNOTECCapabilities();
  }

  /// <summary>
  /// What a device can do; each is set only by the device kind that has it, else null.
  /// </summary>

  public class SOLNOTECCapabilities
  {
    public SOLNOTECPoolController poolController = null;
    public SOLNOTECPool pool = null;
    public SOLNOTECPoolPart poolPart = null;
  }
}
