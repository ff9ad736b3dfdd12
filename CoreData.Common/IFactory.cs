/*
 * Hands out an object of type T through GetObject; covariant in T.
 */
namespace CoreData.Common
{
    public interface IFactory<out T>
    {
        T GetObject();
    }
}
