using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
  /// <summary>
  /// IntelliCenter object types, subtypes and parameter keys that the driver reads.
  /// </summary>

  public static class PoolController
  {
    public const string obj = "ALL"; //* object name whose query answers with every object
    public const string Name = "IntelliCenter"; //* ID of the pool controller device

    //* keys asked of every object before the build: what update() reads to build the parts
    public static readonly string[] statusAndNameKeys = { "OBJTYP", "SUBTYP", "ORDER", PoolControllerCircuit.sname, PoolControllerCircuit.statesKey, PoolControllerCircuit.UsageKey, PoolControllerPump.wattsKey, };
  }

  public static class PoolControllerCircuit
  {
    public const string obj = "CIRCUIT";
    public const string statesKey = "STATUS"; //* ON or OFF
    public const string sname = "SNAME"; //* shown name
    public const string UsageKey = "FEATR"; //* “on” for a circuit shown as a relay
    /// <summary>
    /// CIRCUIT and BODY objects both use the subtype POOL, so check the object type before the
    /// subtype.
    /// </summary>
    public const string Pool = "POOL"; //* pool circuit subtype

    //* light subtypes; 1, 2 and 5 are colour lights
    public static readonly string[] Lights = { "LIGHT", "INTELLI", "GLOW", "GLOWT", "DIMMER", "MAGIC2", };
  }

  public static class PoolControllerBody
  {
    public const string obj = "BODY";
    public const string Pool = "POOL"; //* subtypes
    public const string Spa = "SPA";

    public const string LowTemp = "LOTMP"; //* heat setpoint
    public const string HighTemp = "HITMP"; //* cool setpoint
    public const string LastTemp = "LSTTMP"; //* last water temperature
    public const string HeatMode = "MODE"; //* heat source key of HeatSources
    public const string HeatStatus = "HTMODE"; //* heating now
    public const string HeatSource = "HTSRC"; //* heater object
    public const string Heat = "Heat Source"; //* value name of the heat source choice
    public const string Temp = "TEMP"; //* solar setpoint
    /// <summary>
    /// ACT is also the light show key of colour lights; its meaning depends on the object type.
    /// </summary>
    public const string Active = "ACT"; //* active solar setpoint
  }

  public static class PoolControllerPump
  {
    public const string obj = "PUMP";
    public const string rpmKey = "RPM";
    public const string gpmKey = "GPM";
    public const string wattsKey = "PWR"; //* watts, also read at build time: a pump that reads none shows no Watts
  }

  public static class PoolControllerSensor
  {
    public const string obj = "SENSE";
    public const string AIR = "AIR"; //* air sensor subtype
    public const string WATER = "SOURCE"; //* calibrated reading
    public const string probeKey = "PROBE"; //* raw reading

    //* heater subtypes that don't heat by themselves
    public static readonly HashSet<string> notHeater = new HashSet<string>() { "SOLAR", };
  }

  public static class PoolControllerHeater
  {
    public const string obj = "HEATER";
    public const string SOLAR = "SOLAR"; //* subtypes
    public const string GENERIC = "GENERIC";
    public const string start = "START"; //* water temperature
    public const string stop = "STOP"; //* active setpoint

    //* heat sources by key; 2 also names the heat part
    public static readonly Dictionary<int, string> HeatSources = new Dictionary<int, string>()
    {
      [1] = "Off", [2] = "Heater", [3] = "Solar Only", [4] = "Solar Preferred", [5] = "Gas Heater", [6] = "Solar and Gas",
      [7] = "Heat Pump Only", [8] = "Heat Pump Preferred", [9] = "Hybrid Gas", [10] = "Hybrid Heat Pump",
      [11] = "Dual Heat", [12] = "Master Heater", [13] = "Intelligent Heater",
    };
  }

  public static class PoolControllerIntellibrite
  {
    public const string obj = "CIRCGRP"; //* light group
    public const string colorKey = "USE"; //* colour of a group member
    public const string lightMode = "ACT"; //* light show of a colour light

    //* light show code to name
    public static readonly Dictionary<string, string> Types = new Dictionary<string, string>()
    {
      ["PARTY"] = "Party", ["ROMAN"] = "Romance", ["CARIB"] = "Caribbean", ["AMERCA"] = "American", ["SSET"] = "Sunset", ["ROYAL"] = "Royal",
      ["BLUER"] = "Blue", ["GREENR"] = "Green", ["REDR"] = "Red", ["WHITER"] = "White", ["MAGNTAR"] = "Magenta",
    };
  }
}
