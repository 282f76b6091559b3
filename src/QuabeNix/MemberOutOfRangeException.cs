using System;

namespace QuabeNix;

public class MemberOutOfRangeException : Exception
{
    public MemberOutOfRangeException(object instance, string memberName, string message) { }
}
