using System;
using System.Security.Cryptography;
using System.Text;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{

  /// <summary>
  /// Compute a device’s site key.
  /// </summary>

  public static class SOLNOTECLicenseKey
  {
    //*
    //* Public API
    //*

    public static Action<string> onConsole = null; //* internal event
    public static Action<string, Exception> onException = null; //* internal issue

    /// <summary>
    /// Upper-cased, so the result does not depend on the letter case the platform returns.
    /// </summary>
    public static string MAC() //* current, or empty string on exception
    {
      onConsole?.Invoke("MAC");
      try
      {
        return CrestronEthernetHelper.GetEthernetParameter( //* return a string with format XX:XX:XX:XX:XX:XX where X is a valid hex value or an empty string if invalid
            CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, //* get the MAC EUI-48 Format Address
            0).ToUpperInvariant();
      }
      catch (Exception e) { onException?.Invoke("MAC", e); }
      return string.Empty;
    }

    /// <summary>
    /// The same dll and mac in any letter case give the same key.
    /// </summary>
    public static string getKey(string dll, string mac) //* return a key, else empty string on exception
    {
      onConsole?.Invoke("getKey " + dll);
      try
      {
        return reformat(Hash(dll, mac));
      }
      catch (Exception e) { onException?.Invoke("getKey", e); }
      return string.Empty;
    }

    //*
    //* Private
    //*

    private static string Hash(string dll, string mac) //* compute a hash of “str” ignoring case
    {
      onConsole?.Invoke("Hash " + dll);
      string str = dll.ToUpperInvariant() + "::" + mac.ToUpperInvariant();

      Encoder enc = Encoding.Unicode.GetEncoder();
      // UTF-16 uses exactly two bytes per char, so this buffer is filled completely.
      byte[] bytes = new byte[str.Length * 2];
      enc.GetBytes(str.ToCharArray(), 0, str.Length, bytes, 0, true);

      using (MD5 md5 = new MD5CryptoServiceProvider())
      {
        byte[] data = md5.ComputeHash(bytes);
        StringBuilder sb = new StringBuilder();
        foreach (byte b in data)
          sb.Append(b.ToString("X2"));
        // The 16 MD5 bytes give 32 upper-case hex characters.
        return sb.ToString();
      }
    }

    /// <summary>
    /// Keeps 28 of the 32 characters: "0123456789ABCDEF..." gives "0123-4567-89AB-CDEF-...", 34
    /// characters in all. Shorter input throws, and getKey turns that into an empty string.
    /// </summary>
    private static string reformat(string b) //* first 28 characters as seven groups of four joined by dashes
    {
      onConsole?.Invoke("reformat");

      StringBuilder n = new StringBuilder();
      for (int u = 0; u < 4 * 7; u += 4)
      {
        int a = 0;
        for (a = u; a < 4 + u; a++)
          n.Append(b[a]);

        // Stops here so no dash follows the seventh group.
        if (a == 4 * 7) break;
        n.Append('-');
      }

      return n.ToString();
    }
  }
}
