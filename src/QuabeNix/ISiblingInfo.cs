namespace QuabeNix;

public interface ISiblingInfo
{
    string ServiceExecutableFileName { get; }
}
