namespace QuabeNix.Diagnostics;

public interface ILogManager
{
    string ErrorInfoFileName { get; }
}
