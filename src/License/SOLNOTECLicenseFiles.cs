/*
 * Builds, parses and manages the names of license flag files, whose fields are joined with cSep in
 * the order key, sku, id, version, bundle. entryName cleans each field through fileKey, fileId and
 * fileVersion before joining, and parse splits a name back into a SkuKey. freeName, siteName and
 * bundleName are shortcuts over entryName. The file helpers create the flag folders, write empty
 * flag files, and delete, list and test for them through SOLNOTECFile, reporting exceptions
 * through onException instead of throwing. driverVersion and licenseRequired read a text resource
 * embedded in the driver assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{

  /// <summary>
  /// Remember SKU activations or mark a driver as a Development driver.
  /// </summary>

  public static class SOLNOTECLicenseFiles
  {

    //*
    //* API
    //*

    public static Action<string> onConsole = null; //* internal event
    public static Action<string, Exception> onException = null; //* internal issue

    public static void ensureDirs() //* log on exception
    {
      onConsole?.Invoke("ensureDirs");
      try
      {
        // One try covers all three folders, so a failure on the first one skips creating the rest.
        SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cExtensions);
        SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cForce);
        SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cDebug);
      }
      catch (Exception e) { onException?.Invoke("ensureDirs", e); }
    }

    public static void clearFolder(string folder) //* delete all files, log on exception
    {
      onConsole?.Invoke("clearFolder " + folder);
      try
      {
        // delete catches its own exceptions, so one file that cannot be removed does not stop the
        // others; only a listing failure ends the loop.
        foreach (string f in SOLNOTECFile.List(folder, SOLNOTECLicensePaths.cAll))
          delete(folder, f);
      }
      catch (Exception e) { onException?.Invoke("clearFolder", e); }
    }

    public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "")
    {
      onConsole?.Invoke("entryName " + sku + " " + id + " " + version + " " + bundle);

      string skuOrBundle = fileKey(key)           //* key
                  + SOLNOTECLicensePaths.cSep + sku; //* sku

      string deviceId = fileId(id);
      string swVersion = fileVersion(version);    //* 3.3917
      string bundley = isBundle(bundle) ? bundle : string.Empty;

      // Only the longest applicable form is returned, and lower fields keep their slots even when
      // empty: entryName("X", "ab-12", "dev 7", "v3.39", "Toolkit") gives
      // "AB-12~X~dev7~3.39~Toolkit", while key "ab" with an empty id and version "3.39" gives
      // "AB~X~~3.39".
      if (bundley != string.Empty)
        return skuOrBundle + SOLNOTECLicensePaths.cSep + deviceId + SOLNOTECLicensePaths.cSep + swVersion + SOLNOTECLicensePaths.cSep + bundley;

      if (swVersion != string.Empty)
        return skuOrBundle + SOLNOTECLicensePaths.cSep + deviceId + SOLNOTECLicensePaths.cSep + swVersion;

      if (deviceId != string.Empty)
        return skuOrBundle + SOLNOTECLicensePaths.cSep + deviceId;

      return skuOrBundle; //* “key~sku”
    }

    public static string fileVersion(string version) //* throw away weird characters, blank if no version, else like “3.3917”
    {
      onConsole?.Invoke("fileVersion");
      string u = string.Empty;
      string r = (version ?? string.Empty).Trim();
      for (int a = 0; a < r.Length; a++)
      {
        char b = r[a];
        // Output is capped at 16 kept characters; other characters are skipped, not counted, so
        // "v3.39 beta" becomes "3.39".
        if (u.Length == 16) break;
        if (b == '.' || (b >= '0' && b <= '9'))
          u += b + string.Empty;
      }

      return u;
    }

    public static string fileId(string id) //* keep letters and digits only, at most 32, blank if no id
    {
      onConsole?.Invoke("fileId");
      string u = string.Empty;
      string r = (id ?? string.Empty).Trim();
      for (int a = 0; a < r.Length; a++)
      {
        char b = r[a];
        // Only ASCII letters and digits are kept, up to 32 of them, so "dev 7" becomes "dev7".
        if (u.Length == 32) break;
        if ((b >= '0' && b <= '9') || (b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z'))
          u += b + string.Empty;
      }

      return u;
    }

    public static string fileKey(string key) //* upper-case key, “INVALID” if not hex digits and dashes, or >64 characters
    {
      onConsole?.Invoke("fileKey");
      // Upper-casing first lets lower-case hex pass the check; an empty or whitespace-only key
      // stays empty and is accepted.
      string u = (key ?? string.Empty).Trim().ToUpper();

      // Any failure yields cBadKey rather than an exception, so names built from a bad key still
      // form and parse as entries.
      if (u.Length > 64)
        return SOLNOTECLicensePaths.cBadKey;

      foreach (char r in u)
      {
        if (r == '-') continue; //* allow dashes in the key
        if (r >= '0' && r <= '9') continue;
        if (r >= 'A' && r <= 'F') continue;
        return SOLNOTECLicensePaths.cBadKey;
      }

      return u;
    }

    public static string freeName(string sku, string id = "", string version = "")
    {
      onConsole?.Invoke("freeName " + sku + " " + id + " " + version);
      // With an empty key, entryName starts with the separator, so the result looks like
      // "FREE~sku"; parse reads that back with key "FREE", which isFree accepts.
      return SOLNOTECLicensePaths.cFreeKey + entryName(sku, string.Empty, id, version);
    }

    public static bool isFree(SkuKey sk)
    {
      onConsole?.Invoke("isFree " + sk.sku);
      // The comparison is ordinal, so only an exact upper-case "FREE" key counts, and only on a
      // name that parse recognised as an entry.
      return sk.isEntry && (string.Equals(sk.key, SOLNOTECLicensePaths.cFreeKey, StringComparison.Ordinal));
    }

    public static string siteName(string key)
    {
      onConsole?.Invoke("siteName");
      // The result has the form <cleaned key>~SOLNOTEC.SOLNOTEC.Site, with no id or version.
      return entryName(SOLNOTECLicensePaths.cSiteSku, key);
    }

    public static bool isBundle(string bundle)
    {
      onConsole?.Invoke("isBundle " + bundle);
      return !string.IsNullOrEmpty(bundle) && Array.IndexOf<string>(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
    }

    public static string bundleSku(string bundle)
    {
      onConsole?.Invoke("bundleSku " + bundle);
      // For "Toolkit" this gives "SOLNOTEC.SOLNOTEC.Toolkit"; bundleOfSku maps that back, and any
      // other name gives an empty string.
      return isBundle(bundle) ? (SOLNOTECLicensePaths.cBundlePrefix + bundle) : string.Empty;
    }

    public static string bundleOfSku(string sku)
    {
      onConsole?.Invoke("bundleOfSku " + sku);
      foreach (string b in SOLNOTECLicensePaths.cBundles)
        if (string.Equals(sku, SOLNOTECLicensePaths.cBundlePrefix + b, StringComparison.Ordinal))
          return b;

      return string.Empty;
    }

    public static string bundleName(string bundle, string key)
    {
      onConsole?.Invoke("bundleName " + bundle);
      // An unknown bundle gives an empty sku, so the name ends with the separator after the key.
      return entryName(bundleSku(bundle), key);
    }

    public static void writeFlag(string folder, string name)
    {
      onConsole?.Invoke("writeFlag " + folder + " " + name);

      writeFlagFile(folder, name);
    }

    private static void writeFlagFile(string folder, string name)
    {
      onConsole?.Invoke("writeFlag " + folder + " " + name);
      try
      {
        // An existing flag is left as it is; a new one is written empty, since the checks here
        // test only for existence.
        if (SOLNOTECFile.Exists(folder, name)) return;
        SOLNOTECFile.WriteAtomic(folder, name, string.Empty);
      }
      catch (Exception e) { onException?.Invoke("int.writeFlag", e); }
    }

    public static void delete(string folder, string name)
    {
      onConsole?.Invoke("delete " + folder + " " + name);
      try
      {
        SOLNOTECFile.Delete(folder, name);
      }
      catch (Exception e) { onException?.Invoke("delete", e); }
    }

    public static SkuKey parse(string name) //* return sku~key from file name by finding sku alone or sku~key~
    {
      onConsole?.Invoke("parse " + name);
      string[] p = (name ?? string.Empty).Split(SOLNOTECLicensePaths.cSep);
      // Names that split into two to five fields are entries. Anything else, such as the
      // development flag name with no separator, keeps the whole name as the sku with an empty
      // key.
      bool isEntry = p.Length >= 2 && p.Length <= 5;

      // For example, "AB~X~dev7" gives key "AB", sku "X" and id "dev7", with empty version and
      // bundle.
      return new SkuKey()
      {
        sku = isEntry ? p[1] : (name ?? string.Empty), //* Site
        key = isEntry ? p[0] : string.Empty,

        id = isEntry && p.Length >= 3 ? p[2] : string.Empty,
        version = isEntry && p.Length >= 4 ? p[3] : string.Empty, //* 3.3917

        bundle = isEntry && p.Length == 5 ? p[4] : string.Empty,

        isEntry = isEntry,
      };
    }

    public static List<SkuKey> list(string folder) //* SkuKeys in folder
    {
      onConsole?.Invoke("list " + folder);
      List<SkuKey> results = new List<SkuKey>();
      try
      {
        // A listing failure is reported, and the entries gathered up to that point are returned,
        // possibly none, instead of an exception.
        foreach (string f in SOLNOTECFile.List(folder, SOLNOTECLicensePaths.cAll))
          results.Add(parse(f));
      }
      catch (Exception e) { onException?.Invoke("listActivations", e); }
      return results;
    }

    public static string driverVersion(Assembly assembly) //* from assembly m.n.p.b to strip b as m.n.p or string.Empty
    {
      onConsole?.Invoke("driverVersion");
      Match m = Regex.Match(resourceText(assembly), @"([0-9]+.[0-9]+.[0-9]+).[0-9]+");
      if (!m.Success) return string.Empty;
      return m.Groups[1].Value;
    }

    public static bool? licenseRequired(Assembly assembly) //* driver assembly “true” or “false” string, null if missing
    {
      onConsole?.Invoke("licenseRequired");
      Match m = Regex.Match(resourceText(assembly), @"<licenseRequired>(.*)</licenseRequired>", RegexOptions.IgnoreCase);
      if (!m.Success) return null;
      // Any value other than "true", in any case and including an empty tag, counts as false; null
      // comes only when the tag is absent.
      return string.Equals(m.Groups[1].Value, "true", StringComparison.OrdinalIgnoreCase);
    }

    //*
    //* Private
    //*

    private static string resourceText(Assembly b) //* text of the driver assembly's resource, or empty on exception
    {
      onConsole?.Invoke("assemblyName");
      try
      {
        // The first resource whose name ends with "<assembly name>.logLicense", ignoring case, is
        // read whole; both callers read it afresh on each call.
        string p = b.GetName().Name + ".logLicense";
        foreach (string n in b.GetManifestResourceNames())
        {
          if (!n.EndsWith(p, StringComparison.OrdinalIgnoreCase))
            continue;

          using (Stream r = b.GetManifestResourceStream(n))
          using (StreamReader d = new StreamReader(r))
            return d.ReadToEnd();
        }
      }
      catch (Exception e) { onException?.Invoke("assemblyName", e); }
      return string.Empty;
    }

    //*
    //* Public convenience
    //*

    public static bool isDevelopment() //* flag to test on site, log on exception and return false
    {
      onConsole?.Invoke("isDevelopment");
      try
      {
        return SOLNOTECFile.Exists(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cDevelopment);
      }
      catch (Exception e) { onException?.Invoke("isDevelopment", e); }
      return false;
    }

    public static bool flagExists(string folder, string sku) //* true if dev file or flag exists, log on exception and return false
    {
      onConsole?.Invoke("flagExists " + folder + " " + sku);
      try
      {
        if (SOLNOTECFile.Exists(folder, sku)) return true;
        // The development flag in the same folder makes every sku count as present.
        if (SOLNOTECFile.Exists(folder, SOLNOTECLicensePaths.cDevelopment)) return true;
      }
      catch (Exception e) { onException?.Invoke("flagExists", e); }
      return false;
    }
  }
}
