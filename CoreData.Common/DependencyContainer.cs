using System.Windows.Forms;

using DryIoc;

using ImTools;

using CoreData.Common.Config;
using CoreData.Common.Logging.Sentry;
using CoreData.Common.SystemInformation;

namespace CoreData.Common
{
    public class DependencyContainer
    {
        private Container _container = new Container(rules => rules
            .With(FactoryMethod.ConstructorWithResolvableArguments)
            .WithTrackingDisposableTransients());

        public void Initialize(params IDependencyModule[] modules)
        {
            modules.DoPer(module => module.Register(_container));

            _container = _container.WithNoMoreRegistrationAllowed(false);

            SentryRunnerProvider.PrepareSentryAppender(
                _container.Resolve<IConfiguration>(), 
                _container.Resolve<ISystemInformation>(), 
                _container.Resolve<IMainAssemblyInfo>());
        }

        public T Get<T>()
        {
            return _container.Resolve<T>();
        }

        public void Dispose() => _container?.Dispose();
    }

    public class DependencyContainerFactory : IFactory<DependencyContainer>
    {
        public DependencyContainer GetObject() => new DependencyContainer();
    }
}
