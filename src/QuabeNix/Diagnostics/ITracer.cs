namespace QuabeNix.Diagnostics;

public interface ITracer
{
}
