namespace QuabeNix.Win32;

/// <summary>The session data WTSQuerySessionInformation returns (the values of wtsapi32.h that the agent asks for).</summary>
public enum WTS_INFO_CLASS
{
    WTSUserName = 5,
    WTSDomainName = 7,
}
