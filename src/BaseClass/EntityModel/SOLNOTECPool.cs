using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLNOTEC.BaseClass.EntityModel
{
  /// <summary>
  /// Holds the data model of a pool system. A controller device lists its pools and the parts
  /// outside them, each pool lists its own parts, and each part holds named values. A value carries
  /// its current state by kind (on/off, number with units, or text) and the setter callbacks a
  /// driver installs, which a host invokes to change the device. addValue lets a driver declare a
  /// value again on each build without making a duplicate.
  /// </summary>
  public enum SOLNOTECPoolType { Pool, Spa, Other }

  public enum SOLNOTECPoolPartPartType { FilterPump, OtherPump, Heater, Sensor, AirTemperature, Setpoint, PoolLights, Relay }

  public enum SOLNOTECPoolValueKind { OnOff, Number, Text }

  public enum SOLNOTECPoolPartRenderHint { OnOff, OnOffValues, Slider, Status, SetpointTarget, SetpointCurrent }

  public class SOLNOTECPoolController
  {
    public bool isPoolController = false;
    public List<SOLNOTECBaseDevice> parts = new List<SOLNOTECBaseDevice>(); //* parts outside the pools
    public List<SOLNOTECBaseDevice> pools = new List<SOLNOTECBaseDevice>();
  }

  public class SOLNOTECPool
  {
    public SOLNOTECPoolType type = SOLNOTECPoolType.Other;
    public bool isEnabled = false;
    public bool hasSections = false;
    public List<SOLNOTECBaseDevice> parts = new List<SOLNOTECBaseDevice>();
  }

  public class SOLNOTECRange
  {
    public double min, max, step;
  }

  public class SOLNOTECPoolPart
  {
    public SOLNOTECPoolPartPartType type;
    public List<SOLNOTECPoolPartValue> values = new List<SOLNOTECPoolPartValue>();
    public List<string> properties = new List<string>();

    public SOLNOTECPoolPartValue addValue(string name, SOLNOTECPoolValueKind kind, SOLNOTECPoolPartRenderHint hint, string relatedValueName, bool settable) //* the value of this name, added when missing
    {
      // Looks the value up by name. An existing value keeps its isOn, number, units, range,
      // available list and callbacks, and only the four descriptive fields below are overwritten
      // on every call.
      SOLNOTECPoolPartValue b = values.Find(v => v.valueName == name);
      if (b == null)
      {
        b = new SOLNOTECPoolPartValue() { valueName = name };
        values.Add(b);
      }
      b.kind = kind;
      b.hint = hint;
      b.relatedValueName = relatedValueName;
      b.settable = settable;
      return b;
    }
  }

  public class SOLNOTECPoolPartValue
  {
    public string valueName = string.Empty;
    public SOLNOTECPoolValueKind kind;
    public SOLNOTECPoolPartRenderHint hint;
    public string relatedValueName = null; //* value this one is shown with
    public bool settable = false;

    public bool isOn = false;
    public double number = 0;
    public string units = null;
    public SOLNOTECRange range = null;
    public List<string> available = null; //* names a Text value can be set to

    public Action<bool> onSetOn = null;
    public Action<double> onSetNumber = null;
    public Action<string> onSetText = null;

    public override string ToString() //* current value
    {
      if (kind == SOLNOTECPoolValueKind.OnOff) return isOn ? "on" : "off";
      // The units follow with no space and the number uses a point in any culture: number 82.5
      // with units "F" gives "82.5F", and null units add nothing.
      if (kind == SOLNOTECPoolValueKind.Number) return number.ToString(CultureInfo.InvariantCulture) + units;
      // A Text value has no text of its own here, so hosts show its choices from available
      // instead.
      return string.Empty;
    }
  }
}
