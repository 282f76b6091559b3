namespace QuabeNix.SupportDatabase;

public static class SharedStrings
{
    public static string Error_Database_Upload_Failed => "The upload of the support files failed.";

    public static string Error_Support_Code_Is_Required_to_Upload =>
        "A support code is required to upload the support files: senddatabase <support code>";

    public static string Prompt_Database_Upload_Please_Send_Following_Files =>
        "Please send the following file to support:";
}
