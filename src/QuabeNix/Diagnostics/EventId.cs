namespace QuabeNix.Diagnostics;

/// <summary>An event id of the product's logs.</summary>
public class EventId
{
    public EventId(int id)
    {
        Id = id;
    }

    public int Id { get; }

    public override string ToString() => Id.ToString();
}
