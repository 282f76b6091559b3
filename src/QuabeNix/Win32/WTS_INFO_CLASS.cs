namespace QuabeNix.Win32;

public enum WTS_INFO_CLASS
{
    WTSDomainName,
    WTSUserName,
}
