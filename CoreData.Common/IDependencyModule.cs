using DryIoc;

namespace CoreData.Common
{
    /// <summary>
    /// A part's registrations; DependencyContainer.Initialize calls Register on each module once.
    /// </summary>
    public interface IDependencyModule
    {
        void Register(Container container);
    }
}
