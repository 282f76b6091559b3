namespace QuabeNix.Serialization;

public interface IStreamerSurrogate
{
}
