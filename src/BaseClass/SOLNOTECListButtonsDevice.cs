namespace SOLNOTEC.BaseClass
{
  /// <summary>
  /// A device whose UI is a list of buttons.
  /// </summary>

  public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
  {
    public string coverType = string.Empty; //* the look of its buttons
  }
}
