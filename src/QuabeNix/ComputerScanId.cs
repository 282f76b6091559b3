namespace QuabeNix;

public class ComputerScanId
{
}
