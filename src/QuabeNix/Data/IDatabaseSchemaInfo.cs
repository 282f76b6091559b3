namespace QuabeNix.Data;

public interface IDatabaseSchemaInfo
{
}
