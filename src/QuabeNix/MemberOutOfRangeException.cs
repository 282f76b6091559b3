using System;

namespace QuabeNix;

/// <summary>A member of an object has an invalid value; the object's type and the member's name go in Data.</summary>
public class MemberOutOfRangeException : Exception
{
    public MemberOutOfRangeException(object instance, string memberName, string message) : base(message)
    {
        Data["Type"] = instance?.GetType().FullName;
        Data["Member"] = memberName;
    }
}
