namespace QuabeNix.Data;

public interface IDatabaseManager
{
}
