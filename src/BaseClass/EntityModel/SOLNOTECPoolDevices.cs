namespace SOLNOTEC.BaseClass.EntityModel
{
  /// <summary>
  /// A pool controller: its pools and its parts outside the pools.
  /// </summary>

  public class SOLNOTECPoolControllerDevice : SOLNOTECBaseDevice
  {
    public SOLNOTECPoolControllerDevice()
    {
      Capabilities.poolController = new SOLNOTECPoolController();
    }
  }

  /// <summary>
  /// A body of water: pool, spa or other.
  /// </summary>

  public class SOLNOTECPoolDevice : SOLNOTECBaseDevice
  {
    public SOLNOTECPoolDevice()
    {
      Capabilities.pool = new SOLNOTECPool();
    }
  }

  /// <summary>
  /// A part of the pool system: a pump, light, relay, heater or sensor.
  /// </summary>

  public class SOLNOTECPoolPartDevice : SOLNOTECBaseDevice
  {
    public SOLNOTECPoolPartDevice()
    {
      Capabilities.poolPart = new SOLNOTECPoolPart();
    }
  }
}
