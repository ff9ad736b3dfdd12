/*
 * Registers the desktop application's types in the DryIoc container, mapping each service
 * interface to its implementation. Nearly every registration is a singleton, so the process shares
 * one instance of each. SystemInformationReporter is registered without a reuse argument, so it
 * gets DryIoc's default transient reuse and a new instance on every resolve. RegisterMany binds
 * several service types to one implementation type, so all of them resolve to the same instance.
 */
using CoreData.Common;
using CoreData.Common.Logging;
using CoreData.Common.Reporters;
using CoreData.Common.Services;
using CoreData.Common.SystemInformation;
using CoreData.Desktop.Forms;
using CoreData.Desktop.Reporters;
using CoreData.Desktop.Services;
using CoreData.Desktop.Services.RecoveryStorageMonitor;
using CoreData.Engine.CDDS;
using DryIoc;

namespace CoreData.Desktop
{
    /// <summary>
    /// DryIoc registrator module.
    /// </summary>
    public class Module : IDependencyModule
    {
        public void Register(Container container)
        {
            // CoredataForm resolves both as itself, which Program runs as the main form, and as
            // IMainForm, so both names give the same form.
            container.RegisterMany(new[] { typeof(CoredataForm), typeof(IMainForm) }, typeof(CoredataForm), Reuse.Singleton);
            container.Register<RecoveryForm>(Reuse.Singleton);
            container.Register<IAppSingleton, AppSingleton>(Reuse.Singleton);

            container.Register<ISystemInformationReporter, SystemInformationReporter>();
            container.Register<IUpdater, Updater>(Reuse.Singleton);
            container.Register<IUpdateSubscriber, UpdateSubscriber>(Reuse.Singleton);
            container.Register<IUpdateInfoProvider, DesktopUpdateInfoProvider>(Reuse.Singleton);
            container.Register<IMainAssemblyInfo, DesktopMainAssemblyInfo>(Reuse.Singleton);
            container.Register<ICDDSService, CDDSService>(Reuse.Singleton);
            container.Register<ICDDSStrategy, CDDSStrategy>(Reuse.Singleton);
            container.Register<ICoreDataRequestProcessor, CoreDataRequestProcessor>(Reuse.Singleton);
            container.Register<IServiceRunner, DesktopServiceRunner>(Reuse.Singleton);
            container.Register<IWordProcessor, WordProcessor>(Reuse.Singleton);
            container.Register<IWordMethods, WordMethods>(Reuse.Singleton);
            // Health and connection-loss subscribers resolve to one shared
            // ConnectionHealthSubscriber instance.
            container.RegisterMany(new[] { typeof(IConnectionHealthSubscriber), typeof(IConnectionLoseSubscriber) }, typeof(ConnectionHealthSubscriber), Reuse.Singleton);
            container.Register<ICDDSSubscriber, CDDSSubscriber>(Reuse.Singleton);
            container.Register<IMemoryManagerService, MemoryManagerService>(Reuse.Singleton);
            container.Register<IMemoryManagerServiceSubscriber, MemoryManagerServiceSubscriber>(Reuse.Singleton);
            // One TrayNotifier serves both ITrayNotifier, which AppSingleton uses for its warning,
            // and IBubbleProvider, which BubbleReporter uses, so both send balloons through the
            // same instance.
            container.RegisterMany(new[] { typeof(ITrayNotifier), typeof(IBubbleProvider) }, typeof(TrayNotifier), Reuse.Singleton);
            container.Register<IDesktopLogSender, DesktopLogSender>(Reuse.Singleton);
            container.Register<ISmtpSender, SmtpSender>(Reuse.Singleton);
            container.Register<IRecoveryStorageMonitorService, RecoveryStorageMonitorService>(Reuse.Singleton);
            container.Register<IStorageSizeWatcher, StorageSizeWatcher>(Reuse.Singleton);
        }
    }
}
