/*
 * Registers the REST client's services with the DryIoc container, each with singleton reuse, so
 * every consumer resolved from one container shares a single instance of each service.
 */
using CoreData.Common;
using CoreData.Common.Authentication;
using CoreData.Rest.Backend;
using CoreData.Rest.Contracts.Nodes;
using CoreData.Rest.Services;
using CoreData.Rest.Services.Authentication;
using DryIoc;

namespace CoreData.Rest
{
    /// <summary>
    /// Registers the REST client as container-wide singletons: one web client, one backend and one
    /// verifier, which subscribes to the web client's unauthorized event.
    /// </summary>
    public class Module : IDependencyModule
    {
        public void Register(Container container)
        {
            container.Register<IClientActivitySensor, ClientActivitySensor>(Reuse.Singleton);
            container.Register<IWebClient, AuthHttpClient>(Reuse.Singleton);
            container.Register<IVirtualNodeSerializer, VirtualNodeSerializer>(Reuse.Singleton);
            container.Register<ICoreDataBackend, CoredataProxy>(Reuse.Singleton);

            // Singleton reuse gives every consumer the same sign-in attempt counter, whereas
            // separate instances would each start at zero attempts.
            container.Register<IAuthenticationStateService, AuthenticationStateService>(Reuse.Singleton);
            container.Register<IAuthenticationService, AuthenticationService>(Reuse.Singleton);
            container.Register<IBackendVerifier, BackendVerifier>(Reuse.Singleton);

            // One registration serves all three interfaces, so resolving any of them returns the
            // same controller instance and its shared state.
            container.RegisterMany(new[] {typeof(IVirtualNodeController), typeof(IVirtualNodeContainer), typeof(IVirtualNodeFactory)}, typeof(VirtualNodeController), Reuse.Singleton);
            container.Register<ICoreDataInfoService, CoreDataInfoService>(Reuse.Singleton);
            container.Register<IMessageIdProvider, MessageIdProvider>(Reuse.Singleton);
        }
    }
}
