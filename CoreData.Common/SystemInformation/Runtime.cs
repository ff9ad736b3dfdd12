using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;

namespace CoreData.Common.SystemInformation
{
    /// <summary>
    /// Process-wide entry points: the container, the shared logger and facts about the program.
    /// </summary>
    public static class Runtime
    {
        public static readonly DependencyContainer IoC = new DependencyContainerFactory().GetObject();

        public static readonly ILog Log = LogManager.GetLogger(typeof(Runtime));

        public static ApplicationInfo App { get; private set; } = new ApplicationInfo(Assembly.GetEntryAssembly() ?? typeof(Runtime).Assembly);

        /// <summary>
        /// Sets App from the program's main assembly and loads log4net's configuration: a stand-alone
        /// application reads its own .config, a hosted one (an add-in) the .config beside its assembly.
        /// Without any log4net configuration, logging goes to the console.
        /// </summary>
        public static void Initialize(Assembly mainAssembly, bool isApplication)
        {
            App = new ApplicationInfo(mainAssembly);

            var configFile = new FileInfo(App.Path + ".config");
            if (isApplication && System.Configuration.ConfigurationManager.GetSection("log4net") != null)
            {
                XmlConfigurator.Configure();
            }
            else if (!isApplication && configFile.Exists)
            {
                XmlConfigurator.Configure(configFile);
            }

            if (!LogManager.GetRepository().Configured)
            {
                BasicConfigurator.Configure();
            }
        }
    }

    public class ApplicationInfo
    {
        public ApplicationInfo(Assembly assembly)
        {
            Assembly = assembly;
            Path = assembly.Location;
            Location = System.IO.Path.GetDirectoryName(Path);
            Product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? assembly.GetName().Name;
        }

        public Assembly Assembly { get; }

        /// <summary>
        /// Full path of the main assembly's file.
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// Folder holding the main assembly.
        /// </summary>
        public string Location { get; }

        public string Product { get; }
    }
}
