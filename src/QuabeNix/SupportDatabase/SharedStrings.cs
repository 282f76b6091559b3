namespace QuabeNix.SupportDatabase;

public static class SharedStrings
{
    public static string Error_Database_Upload_Failed { get; }
    public static string Error_Support_Code_Is_Required_to_Upload { get; }
    public static string Prompt_Database_Upload_Please_Send_Following_Files { get; }
}
