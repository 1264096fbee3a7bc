// Version constants that VersionInfo.Build.cs puts into the assembly attributes.
internal static class Info
{
    public const string TITLE = "Obnevio Client Automation";
    public const string VERSIONDISPLAY = "9.2";
    public const string ALIASDISPLAY = "";
    public const string COMPANY = "Obnevio";
    public const string PRODUCT = "Obnevio SDK";
    public const string COPYRIGHT = "Copyright (C) Obnevio";
}
