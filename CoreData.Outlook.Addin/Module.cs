using CoreData.Common.Config;
using CoreData.Common.Logging;
using CoreData.Common.Services;
using CoreData.Common.SystemInformation;
using static CoreData.Common.SystemInformation.Runtime;
using CoreData.Outlook.Addin.Processors;
using CoreData.Outlook.Addin.Services;
using DryIoc;
using System.Threading.Tasks;

namespace CoreData.Outlook.Addin
{
    /// <summary>
    /// Dependency module for the Outlook add-in; registers add-in services on top of the common,
    /// settings and Rest modules listed in Initialize.
    /// </summary>
    public class Module : Common.IDependencyModule
    {
        /// <summary>
        /// Set by Initialize and null until then; completes once container setup has finished.
        /// </summary>
        internal static Task Initialization;

        public void Register(Container container)
        {
            // Registers the existing AddinSettingsProvider.Current instance rather than letting
            // the container build one.
            container.UseInstance<ISettingsValueProvider>(AddinSettingsProvider.Current);

            container.Register<IServiceRunner, OutlookServiceRunner>(Reuse.Singleton);

            // One singleton registration serves both interfaces, so both resolve to the same
            // ConnectionHealthSubscriber instance.
            container.RegisterMany(new[] { typeof(IConnectionHealthSubscriber), typeof(IOutlookConnectionHealthSubscriber) }, typeof(ConnectionHealthSubscriber), Reuse.Singleton);

            container.Register<IUpdateInfoProvider, PluginUpdateInfoProvider>(Reuse.Singleton);
            container.RegisterMany(new[] { typeof(IUpdateSubscriber), typeof(IOutlookUpdateSubscriber) }, typeof(UpdateSubscriber), Reuse.Singleton);

            container.Register<ICoreMailExtractor, CoreMailExtractor>(Reuse.Singleton);
            container.Register<ISmtpAddressResolver, SmtpAddressResolver>(Reuse.Singleton);

            container.Register<IMailDocumentProcessor, MailDocumentProcessor>(Reuse.Singleton);
            container.Register<IMailItemProcessor, MailItemProcessor>(Reuse.Singleton);

            container.Register<ILogSender, OutlookLogSender>(Reuse.Singleton);
            container.Register<IMainAssemblyInfo, OutlookMainAssemblyInfo>(Reuse.Singleton);

            // Registered without a reuse, so the container's default reuse applies instead of the
            // singleton used elsewhere.
            container.Register<IOutlookFolderEvents, OutlookFolderEvents>();

            container.Register<ISentItemsEnumerationStrategyFactory, SentItemsEnumerationStrategyFactory>(Reuse.Singleton);
            container.Register<IOutlookSentItemsEventsFactory, OutlookSentItemsEventsFactory>(Reuse.Singleton);

            container.Register<IMailHelpers, MailHelpers>();

            container.Register<IAddinModuleAdapter, AddinModuleAdapter>(Reuse.Singleton);
        }

        internal static void Initialize()
        {
            // Runs container setup on a thread-pool thread so startup is not blocked; exceptions
            // end up in the task rather than being thrown here.
            Initialization = Task.Run(() => IoC.Initialize(new Common.IDependencyModule[]
            {
                new Common.Module(),
                new Common.Settings.Module(),
                new global::CoreData.Rest.Module(),
                new Module()
            }));
        }
    }
}
