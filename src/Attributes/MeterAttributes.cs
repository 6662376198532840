namespace Attributes
{
    /// <summary>
    /// marks a meter that is not reached through a com port
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DoesNotUseComPortAttribute : Attribute
    {
    }

    /// <summary>
    /// marks a meter of which only one instance can be open at a time
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SingleInstanceMeterAttribute : Attribute
    {
    }
}
