/*
 * Exercises the licence helpers against the file system and assemblies: flag files are written
 * into a folder, listed and parsed into SkuKey values, found and deleted, and entry names are
 * built from sku, key, id, version and bundle parts and parsed back. Further checks cover the
 * driver version and licence requirement read from an assembly, the site key derived from a file
 * name and a MAC address, and the firmware version taken from the console's reply to Build.
 * DebugSwitchTests shows a debug switch following a per-assembly flag file, and the development
 * flag, in the shared debug folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Crestron.SimplSharp;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
  public class LicenseTests
  {
    [Fact]
    public void FlagFilesAreWrittenListedFoundAndCleared()
    {
      // Each run gets its own fresh temporary folder, so list starts empty and no other test's
      // flags are seen.
      string dir = Directory.CreateTempSubdirectory().FullName;
      string entry = SOLNOTECLicenseFiles.entryName("SOLNOTEC.Pool", "ab-12", "dev1");
      SOLNOTECLicenseFiles.writeFlag(dir, entry);
      // Writing the same entry twice still leaves one file, which Assert.Single on the next line
      // depends on.
      SOLNOTECLicenseFiles.writeFlag(dir, entry);
      SkuKey sk = Assert.Single(SOLNOTECLicenseFiles.list(dir));
      // The key comes back upper-cased: "ab-12" was written and "AB-12" is parsed out.
      Assert.Equal(("SOLNOTEC.Pool", "AB-12", "dev1"), (sk.sku, sk.key, sk.id));
      Assert.True(SOLNOTECLicenseFiles.flagExists(dir, entry));
      Assert.False(SOLNOTECLicenseFiles.flagExists(dir, "SOLNOTEC.Spa"));
      SOLNOTECLicenseFiles.writeFlag(dir, SOLNOTECLicensePaths.cDevelopment);
      // Once the development flag is in the folder, flagExists answers true even for a SKU that
      // has no flag of its own.
      Assert.True(SOLNOTECLicenseFiles.flagExists(dir, "SOLNOTEC.Spa"));
      SOLNOTECLicenseFiles.delete(dir, entry);
      // After the entry is deleted only the development flag remains, and clearFolder then removes
      // that too.
      Assert.Single(SOLNOTECLicenseFiles.list(dir));
      SOLNOTECLicenseFiles.clearFolder(dir);
      Assert.Empty(SOLNOTECLicenseFiles.list(dir));
    }

    [Fact]
    public void EntryNamesCleanTheirPartsAndParseBack()
    {
      string name = SOLNOTECLicenseFiles.entryName("SOLNOTEC.Pool", " ab-12 ", "dev#1 2", "v3.39x17", "Toolkit");
      // Worked example: key " ab-12 " is trimmed and upper-cased to "AB-12", id "dev#1 2" loses
      // '#' and the space to "dev12", version "v3.39x17" keeps only digits and dots as "3.3917",
      // and the parts are joined by '~' with the key first.
      Assert.Equal("AB-12~SOLNOTEC.Pool~dev12~3.3917~Toolkit", name);
      SkuKey sk = SOLNOTECLicenseFiles.parse(name);
      Assert.Equal(("SOLNOTEC.Pool", "AB-12", "dev12", "3.3917", "Toolkit", true), (sk.sku, sk.key, sk.id, sk.version, sk.bundle, sk.isEntry));
      // With bundle "NoBundle" the name ends after the version, and an empty id still leaves its
      // empty slot between two '~'.
      Assert.Equal("AB~SOLNOTEC.Pool~~3", SOLNOTECLicenseFiles.entryName("SOLNOTEC.Pool", "ab", "", "3", "NoBundle"));
      // A key of "xyz" puts "INVALID" in the key slot and no further parts follow.
      Assert.Equal("INVALID~SOLNOTEC.Pool", SOLNOTECLicenseFiles.entryName("SOLNOTEC.Pool", "xyz"));
      // A 65-character key is replaced by cBadKey.
      Assert.Equal(SOLNOTECLicensePaths.cBadKey, SOLNOTECLicenseFiles.fileKey(new string('A', 65)));
      // A bare word without '~' parses to a SkuKey whose isEntry is false.
      Assert.False(SOLNOTECLicenseFiles.parse("Site").isEntry);
      Assert.Equal("FREE~SOLNOTEC.Pool", SOLNOTECLicenseFiles.freeName("SOLNOTEC.Pool"));
      Assert.True(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.freeName("SOLNOTEC.Pool"))));
      Assert.False(SOLNOTECLicenseFiles.isFree(sk));
      // Site and bundle names put the upper-cased key in front of an SKU with the prefix
      // "SOLNOTEC.SOLNOTEC.", and bundleOfSku gives the bundle back only for such SKUs.
      Assert.Equal("AB~SOLNOTEC.SOLNOTEC.Site", SOLNOTECLicenseFiles.siteName("ab"));
      Assert.Equal("AB~SOLNOTEC.SOLNOTEC.Toolkit", SOLNOTECLicenseFiles.bundleName("Toolkit", "ab"));
      Assert.Equal("", SOLNOTECLicenseFiles.bundleSku("Other"));
      Assert.Equal("Toolkit", SOLNOTECLicenseFiles.bundleOfSku("SOLNOTEC.SOLNOTEC.Toolkit"));
      Assert.Equal("", SOLNOTECLicenseFiles.bundleOfSku("SOLNOTEC.Pool"));
    }

    [Fact]
    public void DriverVersionAndLicenceRequirementComeFromTheDriversResource()
    {
      Assembly driver = typeof(SOLNOTECPentair).Assembly;
      // The driver assembly yields a three-part numeric version and a licence requirement; the
      // test assembly yields "" and null instead.
      Assert.Matches(@"^\d+\.\d+\.\d+$", SOLNOTECLicenseFiles.driverVersion(driver));
      Assert.True(SOLNOTECLicenseFiles.licenseRequired(driver));
      Assert.Equal("", SOLNOTECLicenseFiles.driverVersion(typeof(LicenseTests).Assembly));
      Assert.Null(SOLNOTECLicenseFiles.licenseRequired(typeof(LicenseTests).Assembly));
    }

    [Fact]
    public void SiteKeyIsSevenGroupsWhateverTheCase()
    {
      // MAC returns six colon-separated upper-case hex pairs or an empty string, since the whole
      // group in the pattern is optional.
      Assert.Matches("^([0-9A-F]{2}(:[0-9A-F]{2}){5})?$", SOLNOTECLicenseKey.MAC());
      string key = SOLNOTECLicenseKey.getKey("SOLNOTEC.Pool.dll", "aa:bb:cc:dd:ee:ff");
      // Seven groups of four upper-case hex digits joined by hyphens.
      Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){6}$", key);
      // Case is ignored in both the file name and the MAC, while changing one MAC byte changes the
      // key.
      Assert.Equal(key, SOLNOTECLicenseKey.getKey("solnotec.pool.DLL", "AA:BB:CC:DD:EE:FF"));
      Assert.NotEqual(key, SOLNOTECLicenseKey.getKey("SOLNOTEC.Pool.dll", "AA:BB:CC:DD:EE:00"));
    }

    [Fact]
    public void FirmwareVersionComesFromTheBuildReply()
    {
      // With no Build reply set, version is empty and atLeast with true as third argument answers
      // true.
      Assert.Equal("", SOLNOTECHomeVersion.version());
      Assert.True(SOLNOTECHomeVersion.atLeast(2, 0, true));
      // With this reply version returns the major number "3", and atLeast compares the next two
      // numbers: 1234.5 is at least 1234.5 but below 1234.6, and the true third argument does not
      // change that once a version is known.
      CrestronConsole.Replies["Build"] = "Build: <3.1234.5 OS (Mar 1 2020)";
      Assert.Equal("3", SOLNOTECHomeVersion.version());
      Assert.True(SOLNOTECHomeVersion.atLeast(1234, 5));
      Assert.False(SOLNOTECHomeVersion.atLeast(1234, 6, true));
    }
  }

  // The fixed debug folder of the control system.
  public class DebugSwitchTests
  {
    [Fact]
    public void DebugFlagsSwitchDebugOnAndOffUnlessForced()
    {
      Assembly driver = typeof(DebugSwitchTests).Assembly;
      // The flag file that turns debugging on is named after the test assembly.
      string name = driver.GetName().Name, dir = SOLNOTECLicensePaths.cDebug;
      // ensureDirs creates the extensions, force and debug folders that the next assert checks.
      SOLNOTECLicenseFiles.ensureDirs();
      Assert.True(Directory.Exists(SOLNOTECLicensePaths.cExtensions) && Directory.Exists(SOLNOTECLicensePaths.cForce) && Directory.Exists(dir));
      List<bool> changes = new List<bool>();
      List<string> logged = new List<string>();
      // The switch built with true stays on whatever the flag files say; the one built with false
      // follows them.
      using (SOLNOTECDebugSwitch forced = new SOLNOTECDebugSwitch(driver, "Test", true))
      using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(driver, "Test", false))
      {
        // The callback may run on another thread than the test, so the list is locked both here
        // and at the final check.
        debug.onChanged = (b) => { lock (changes) { changes.Add(b); } };
        debug.Logger.displayMessage = logged.Add;
        forced.Start();
        debug.Start();
        // The switch is still off here, so this message never reaches displayMessage.
        debug.Log("dropped");
        SOLNOTECLicenseFiles.writeFlag(dir, name);
        // The flag is picked up asynchronously, so the test spins up to ten seconds for each
        // change of isOn.
        Assert.True(SpinWait.SpinUntil(() => debug.isOn, TimeSpan.FromSeconds(10)));
        debug.Log("shown");
        SOLNOTECLicenseFiles.delete(dir, name);
        Assert.True(SpinWait.SpinUntil(() => !debug.isOn, TimeSpan.FromSeconds(10)));
        Assert.True(forced.isOn);
        Assert.False(SOLNOTECLicenseFiles.isDevelopment());
        SOLNOTECLicenseFiles.writeFlag(dir, SOLNOTECLicensePaths.cDevelopment);
        Assert.True(SOLNOTECLicenseFiles.isDevelopment());
        // The development flag turns the unforced switch on as well, giving the third recorded
        // change.
        Assert.True(SpinWait.SpinUntil(() => debug.isOn, TimeSpan.FromSeconds(10)));
        SOLNOTECLicenseFiles.delete(dir, SOLNOTECLicensePaths.cDevelopment);
        // Exactly three transitions are expected: on for the assembly flag, off when it is
        // deleted, on for the development flag; the last deletion is not waited for.
        lock (changes) { Assert.Equal(new[] { true, false, true }, changes); }
        // Only the message logged while the switch was on reaches the logger.
        Assert.Equal(new[] { "shown" }, logged);
      }
    }
  }
}
