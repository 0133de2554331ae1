/*
 * Turns driver debug output on and off from flag files, printing state changes to the Crestron
 * console and starting a logger while on. The constructor sets the initial state and remembers
 * whether it was forced on. Start then creates two file flags in the debug folder, one named after
 * the assembly and one for development, and routes their change events into update. update
 * recomputes the state as forced or either flag set and acts only on a real change: it prints the
 * new state, starts the logger when turning on and raises onChanged. Dispose tears down the flags
 * and stops the logger.
 */
using System;
using System.Linq;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
  /// <summary>
  /// Small, simple code for debug-level test around license files.
  /// </summary>
  ///
  /// <remarks>
  /// Avoid big features like slow JSON decoding, email, HTML here.
  /// </remarks>

  public class SOLNOTECDebugSwitch : IDisposable //* for driver - check debug/Driver.flag
  {
    public Action<bool> onChanged = null; //* debug on/off event
    public Action<string, Exception> onException = null; //* internal issue

    public Action<string> onConsole = null; //* internal event

    private SOLNOTECLogger cLogger = new SOLNOTECLogger();

    public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
    {
      this.cAssembly = assembly;
      this.cModule = module;
      // A forced switch stays on whatever the flags say, because update ORs cForced into the
      // result.
      this.cForced = atStart;
      setOn(atStart);
      if (isOn)
        startLogger();
    }

    public SOLNOTECLogger Logger
    {
      get { return cLogger; }
    }

    private void setLogger(SOLNOTECLogger b)
    {
      cLogger = b;
    }

    private bool cOn = false;

    public bool isOn
    {
      get { return cOn; }
    }

    private void setOn(bool b)
    {
      cOn = b;
    }

    private Assembly cAssembly = null;
    private string cModule = string.Empty;
    private string cVersion = "?";

    public string driverVersion
    {
      get { return cVersion; }
    }

    private void setDriverVersion(string b)
    {
      cVersion = b;
    }

    private bool cForced = false;

    public void Dispose()
    {
      onConsole?.Invoke("cDebugSwitch.Dispose");
      cDriverFlag?.Dispose();
      cDevelopmentFlag?.Dispose();
      Logger?.Stop();
    }

    public void Start()
    {
      string driver = cAssembly.GetName().Name;
      // Empty when the assembly has no matching license resource, so console lines then show "?"
      // instead.
      setDriverVersion(SOLNOTECLicenseFiles.driverVersion(cAssembly));
      if (driverVersion == string.Empty) setDriverVersion("?");

      onConsole?.Invoke("cDebugSwitch.Start " + driver);
      if (cForced) CrestronConsole.PrintLine(cModule + ": " + driverVersion + ": driver restarted ...");

      //* switch is on, when Driver.flag or Development.flag are set.
      cDriverFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, driver); //* SOLNOTEC/Debug/<Driver>.flag
      cDevelopmentFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cDevelopment); //* SOLNOTEC/Debug/Development.flag

      SOLNOTECFileFlag[] flags = { cDriverFlag, cDevelopmentFlag };
      foreach (SOLNOTECFileFlag flag in flags)
      {
        flag.onException = flagException;
        flag.onChanged = flagChanged;
        flag.Start();
      }
    }

    public void Log(string message)
    {
      Logger.Log(message);
    }

    //*
    //* Private
    //*

    private SOLNOTECFileFlag cDriverFlag = null, cDevelopmentFlag = null;

    private void update() // update from flag changed
    {
      onConsole?.Invoke("cDebugSwitch.changed");
      // Flags not yet created, before Start, count as unset; with cForced true the result is
      // always on, so flags can never turn it off.
      bool b = cForced || (cDriverFlag?.isSet ?? false) || (cDevelopmentFlag?.isSet ?? false);
      if (b == isOn) return;

      CrestronConsole.PrintLine(cModule + ": " + driverVersion + ": debug " + (b ? "on ..." : "off ..."));
      setOn(b);
      // Turning off does not stop the logger; only Dispose stops it.
      if (b) startLogger(); //* when something to log, restart logger
      onChanged?.Invoke(b);
    }

    private void startLogger()
    {
      Logger.Start();
      // Keeps any display callback a caller already set, so console printing is only the fallback.
      if (Logger.displayMessage == null)
        Logger.displayMessage = print;
    }

    private void flagException(string b, Exception g)
    {
      onException?.Invoke(b, g);
    }

    private void flagChanged(bool b)
    {
      update();
    }

    private void print(string b)
    {
      CrestronConsole.PrintLine(cModule + ": " + b);
    }
  }
}
