namespace QuabeNix;

public class OutstandingMessages
{
}
