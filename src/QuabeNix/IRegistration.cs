namespace QuabeNix;

public interface IRegistration
{
    /// <summary>
    /// Chainable, because the result is again an IRegistration.
    /// </summary>
    IRegistration AddInterface<T>();
}
