namespace SOLNOTEC.License
{
  /// <summary>
  /// One licence flag file name taken apart: “key~sku~id~version~bundle”.
  /// </summary>

  public class SkuKey
  {
    public string sku = string.Empty; //* product SKU, or the whole name when not an entry
    public string key = string.Empty; //* site key, FREE or INVALID
    public string id = string.Empty; //* device id
    public string version = string.Empty; //* like “3.3917”
    public string bundle = string.Empty; //* bundle name
    public bool isEntry = false; //* name has two to five parts
  }
}
