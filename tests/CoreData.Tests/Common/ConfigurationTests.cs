/*
 * Checks that MigrateRegistry copies values stored under the old company's key into the current
 * configuration only once: a second call must not overwrite a value changed since. The finally
 * block removes both the copied value and the old company's key.
 */
using System.Collections.Generic;
using CoreData.Common;
using CoreData.Common.Config;
using CoreData.Common.Registry;
using Xunit;

namespace CoreData.Tests.Common
{
    [Collection("Serial")]
    public class ConfigurationTests
    {
        /// <summary>
        /// Empty app settings, so all values come from the registry.
        /// </summary>
        private static readonly Dictionary<string, string> AppSettings = new Dictionary<string, string>();

        [Fact]
        public void MigrateRegistryCopiesTheOldCompanysValuesOnce()
        {
            var configuration = TestHost.Start(AppSettings).Get<IConfiguration>();
            var registry = TestHost.Start(AppSettings).Get<IRegistryHelper>();
            try
            {
                // The third argument selects the old company's key, which the finally block
                // deletes as a whole tree.
                registry.SetValue("Url", "http://127.0.0.1:9/old", "Welneren");
                configuration.MigrateRegistry();
                Assert.Equal("http://127.0.0.1:9/old", configuration.Url);
                // migratesetting set to 1 under the old key marks the migration as done.
                Assert.Equal(1, registry.GetValue<int>("migratesetting", 0, "Welneren"));

                configuration.Url = "http://127.0.0.1:9/new";
                // Because of that marker the second call leaves the newer Url alone.
                configuration.MigrateRegistry();
                Assert.Equal("http://127.0.0.1:9/new", configuration.Url);
            }
            finally
            {
                registry.DeleteValue("Url");
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Welneren", false);
            }
        }
    }
}
