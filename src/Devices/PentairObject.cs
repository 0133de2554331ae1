using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
  /// <summary>
  /// One Pentair object (“circuit”, “circuit group”, “valve”, etc) and its current values.
  /// The params have text keys.
  /// </summary>

  public class PentairObject
  {
    /// <summary>
    /// Never changes after construction; it is the key under which PentairObjects stores this
    /// object.
    /// </summary>
    private string cObjnam; //* Objnam = unique name of this object forever

    public PentairObject(string objnam) //* new object from uid
    {
      setObjnam(objnam);
    }

    public string Objnam
    {
      get { return cObjnam; }
    }

    private void setObjnam(string b)
    {
      cObjnam = b;
    }

    private Dictionary<string, string> cParams = new Dictionary<string, string>(); //* objnam params

    public Dictionary<string, string> Params
    {
      get { return cParams; }
    }

    private void setParams(Dictionary<string, string> b)
    {
      cParams = b;
    }

    public string this[string key] //* param string by key
    {
      get
      {
        string b;
        // A missing key gives null instead of throwing, which Type, Subtype and Name turn into
        // their fallbacks.
        if (!Params.TryGetValue(key, out b)) return null;
        return b;
      }
    }

    public string Type //* object type, empty string if unknown yet
    {
      get { return this["OBJTYP"] ?? string.Empty; }
    }

    public string Subtype //* object sub-type, empty string if unknown yet
    {
      get { return this["SUBTYP"] ?? string.Empty; }
    }

    public string Name //* object name, “objnam” if unknown yet
    {
      get { return this["SNAME"] ?? this.Objnam; }
    }

    public int Order //* object sorting order, 0 if unknown
    {
      get { return number("ORDER") ?? 0; }
    }

    public bool isOn //* true if object is on
    {
      // Case-sensitive: only the exact text "ON" counts as on.
      get { return this["STATUS"] == "ON"; }
    }

    /// <summary>
    /// Invariant culture, so "1.5" reads the same under any system locale. Fractions are truncated
    /// toward zero: "2.7" gives 2 and "-2.7" gives -2. Null when missing or unparsable.
    /// </summary>
    public int? number(string key)
    {
      double b;
      string g = this[key];
      if (g == null || !double.TryParse(g, NumberStyles.Float, CultureInfo.InvariantCulture, out b)) return null;
      return (int)b;
    }

    public double? real(string key)
    {
      double b;
      string g = this[key];
      if (g == null || !double.TryParse(g, NumberStyles.Float, CultureInfo.InvariantCulture, out b)) return null;
      return b;
    }

    internal bool update(JObject values) //* update existing object from Pentair JSON params
    {
      string key, value;
      bool changed = false;

      foreach (JProperty property in values.Properties())
      {
        // Nested objects and arrays are skipped; only scalar values are stored, numbers and
        // booleans as their text.
        if ((property.Value.Type == JTokenType.Object) || (property.Value.Type == JTokenType.Array)) continue;

        key = property.Name;
        value = (string)property.Value;
        // JSON nulls, empty keys and values equal to their own key never overwrite a stored param.
        if (string.IsNullOrEmpty(key) || value == null || value == key) continue;

        string old;
        // The result is true only when at least one param is new or has a different value; params
        // are never removed.
        if (Params.TryGetValue(key, out old))
        {
          if (old == value) continue;
        }

        Params[key] = value;
        changed = true;
      }

      return changed;
    }

    public override string ToString()
    {
      return Objnam + ": " + Type + " ( " + Subtype + " ) " + Name;
    }
  }
}
