namespace SOLNOTEC.License
{
  /// <summary>
  /// Where the driver, extensions and my forced enables go.
  /// </summary>

  public static class SOLNOTECLicensePaths
  {

    //* root folder and its subfolders for site flags

    public const string cRoot = "/user/Data/ThirdParty/SOLNOTEC"; //* root of all flag folders
    public const string cExtensions = "/user/Data/ThirdParty/SOLNOTEC/extensions"; //* license extension flags
    public const string cForce = "/user/Data/ThirdParty/SOLNOTEC/force"; //* license force flags
    public const string cDebug = "/user/Data/ThirdParty/SOLNOTEC/debug"; //* debug flags, watched while the driver runs

    //* names of flags use inside folders above

    public const string cDevelopment = "SOLNOTEC.Development.flag"; //* development flag

    //*
    //* All extension flags have domain “SOLNOTEC” and prefix for the bundles, if any
    //*

    public const string cBundlePrefix = "SOLNOTEC.SOLNOTEC.";
    /// <summary>
    /// isBundle and bundleSku accept only the names listed here.
    /// </summary>
    public static readonly string[] cBundles = { "Toolkit" };
    public const string cToolkit = "Toolkit";

    //* Some extension SKUs are for the site server

    public const string cSiteSku = "SOLNOTEC.SOLNOTEC.Site"; //* most sites, all sites only need one key

    //*
    //* What flags come to look like to the rest of the code
    //*

    public const string cAll = "ALL";
    /// <summary>
    /// parse splits entry names on this. fileKey, fileId and fileVersion never let it through, so
    /// the key, id and version parts stay in place.
    /// </summary>
    public const char cSep = '~';

    //* illegal host key FREE or INVALID go here literally

    public const string cBadKey = "INVALID"; //* <host>~<key> bad activation flags look like this
    /// <summary>
    /// Not hex, so fileKey would reject it; freeName adds it to the name as it is.
    /// </summary>
    public const string cFreeKey = "FREE"; //* <host>~<key> free activation flags look like this
  }
}
