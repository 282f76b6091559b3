namespace QuabeNix;

public sealed class TempFolderRoot
{
    public TempFolder App { get; }
    public TempFolder Process { get; }
}
