namespace QuabeNix.SupportDatabase;

public interface ISupportDatabaseApplicationProvider
{
}
