/*
 * Holds an optional throttle value; null means none was set.
 */
namespace CoreData.Desktop.Engine.Async
{
    public class RetryOptions
    {
        public int? Throttle { get; set; }
    }
}
