using System;

namespace Attributes
{
    /// <summary>
    /// Marks a meter class whose connection is not a COM port, so an open meter of it is kept by a new search.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DoesNotUseComPortAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a meter class of which only one device can be connected, so a search skips it while a UUT of it is connected.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SingleInstanceMeterAttribute : Attribute
    {
    }
}
