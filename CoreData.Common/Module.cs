/*
 * Registers the common part's services with the DryIoc container, each as one shared instance,
 * except the logger, which is made anew for each consumer.
 */
using DryIoc;

using CoreData.Common.Config;
using CoreData.Common.Registry;
using CoreData.Common.Services;
using CoreData.Common.SystemInformation;
using CoreData.Common.Tasks;
using CoreData.Common.WebView;

namespace CoreData.Common
{
    public class Module : IDependencyModule
    {
        public void Register(Container container)
        {
            // request.Parent.ImplementationType is the type the ILog is injected into, passed as
            // GetLogger's first argument, so each class's log entries carry its own name.
            container.Register<log4net.ILog>(Made.Of(() => log4net.LogManager.GetLogger(Arg.Index<System.Type>(0)), request => request.Parent.ImplementationType));
            container.Register<IConfigurationReader, ConfigurationReader>(Reuse.Singleton);
            // One AppActivity serves both interfaces, so cancelling TokenSource through
            // IAppActivity cancels the very Token that IAppActivityToken consumers watch; two
            // registrations would give them separate sources.
            container.RegisterMany(new[] {typeof(IAppActivity), typeof(IAppActivityToken)}, typeof(AppActivity), Reuse.Singleton);
            container.Register<IMarshal, MarshalWrapper>(Reuse.Singleton);
            container.Register<ISystemInformation, SystemInformationUtility>(Reuse.Singleton);
            container.Register<IHardwareIdProvider, HardwareIdProvider>(Reuse.Singleton);
            container.Register<IRegistryHelper, MicrosoftRegistryHelperImpl>(Reuse.Singleton);
            container.Register<IRegistryVault, MicrosoftRegistryVault>(Reuse.Singleton);
            container.Register<IConfiguration, Configuration>(Reuse.Singleton);
            container.Register<IUpdateService, UpdateService>(Reuse.Singleton);
            container.Register<IInteractiveTask, InteractiveTask>(Reuse.Singleton);
            container.Register<IWebViewOperations, WebViewOperations>(Reuse.Singleton);
            container.Register<IRegistryValueReader, RegistryValueReader>(Reuse.Singleton);
            container.Register<IProcessLister, ProcessLister>(Reuse.Singleton);
            container.Register<IPriviDorDetector, PriviDorDetector>(Reuse.Singleton);
        }
    }
}
