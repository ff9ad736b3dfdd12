/*
 * Declares a callback type that takes no parameters and returns nothing.
 */
namespace CoreData.Desktop.Engine.Async
{
    public delegate void ConnectionTimeoutDelegate();
}
