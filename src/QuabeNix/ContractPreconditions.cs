using System;

namespace QuabeNix;

public static class ContractPreconditions
{
    /// <summary>
    /// name should be the parameter's name; it becomes the exception's ParamName.
    /// </summary>
    public static void ThrowOnArgumentIsNull(object value, string name)
    {
        if (value == null)
            throw new ArgumentNullException(name);
    }
}
