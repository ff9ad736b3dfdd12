/*
 * Wires the Sentry appender into log4net at startup when Sentry is enabled. After Setup, it looks
 * up the file appender by its configured name. If that appender is found, its filter chain and
 * layout are copied onto the Sentry appender, which is then activated and added to the root
 * configuration. If it is missing, the appender is set up but not registered here.
 */
using System.Linq;
using CoreData.Common.Extensions;
using CoreData.Common.SystemInformation;
using log4net;
using log4net.Appender;
using log4net.Config;

namespace CoreData.Common.Logging.Sentry
{
    public class SentryRunnerProvider
    {
        private static readonly ILog Log = LogExtensions.GetCurrentClassLogger();

        internal static void PrepareSentryAppender(Config.IConfiguration configuration, ISystemInformation systemInformation, IMainAssemblyInfo mainAssemblyInfo)
        {
            if (!configuration.SentryEnabled)
            {
                Log.Info("Sentry is NOT enabled!");
                return;
            }

            SentryAppender.Default.Setup(systemInformation, mainAssemblyInfo, configuration);

            // connect log4net file with sentry client
            var fileAppender = (AppenderSkeleton)LogManager.GetRepository()
                .GetAppenders()
                .FirstOrDefault(p => p.Name.Equals(Constants.Settings.SentryFileAppender));

            var filter = fileAppender?.FilterHead;

            if (fileAppender == null)
            {
                return;
            }

            while (filter != null)
            {
                // Filters are added in the file appender's order, so the Sentry appender applies
                // the same chain.
                SentryAppender.Default.AddFilter(filter);
                filter = filter.Next;
            }

            SentryAppender.Default.Layout = fileAppender.Layout;

            SentryAppender.Default.ActivateOptions();
            BasicConfigurator.Configure(SentryAppender.Default);

            Log.Info("Sentry client setup succesfully");
        }
    }
}
