namespace QuabeNix;

public class ComputerId
{
}
