using System.Collections.Generic;

namespace QuabeNix.SupportDatabase;

/// <summary>The application's support items, registered by the application.</summary>
public interface ISupportDatabaseApplicationProvider
{
    IEnumerable<ISupportDatabaseItem> GetItems();
}
