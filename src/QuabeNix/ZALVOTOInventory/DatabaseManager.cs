namespace QuabeNix.ZALVOTOInventory;

public class DatabaseManager : QuabeNix.DatabaseManager
{
}
