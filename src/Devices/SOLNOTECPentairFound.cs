namespace SOLNOTEC.Devices
{
  /// <summary>
  /// A Pentair server found on the network and ready to connect to.
  /// </summary>

  public class SOLNOTECPentairFound
  {
    /// <summary>
    /// Instance and Address start as empty strings, not null; the setters store any value
    /// unchecked.
    /// </summary>
    private string cInstance = string.Empty; //* Instance        = unique name of server at this address
    private string cAddress = string.Empty; //* Address         = address of server
    /// <summary>
    /// Starts at the driver's default port until a discovered port is set.
    /// </summary>
    private int cPort = SOLNOTECPentair.defaultPort; //*Port            = port server is listening on

    public SOLNOTECPentairFound()
    {
    }

    public string Instance
    {
      get { return cInstance; }
      set { cInstance = value; }
    }

    public string Address
    {
      get { return cAddress; }
      set { cAddress = value; }
    }

    public int Port
    {
      get { return cPort; }
      set { cPort = value; }
    }

    public override string ToString() //* "instance (address:port)"
    {
      return string.Format("{0} ({1}:{2})", Instance, Address, Port);
    }
  }
}
