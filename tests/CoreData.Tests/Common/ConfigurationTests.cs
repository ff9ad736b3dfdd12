using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CoreData.Common;
using CoreData.Common.Config;
using CoreData.Common.Encryption;
using CoreData.Common.Registry;
using Xunit;

namespace CoreData.Tests.Common
{
    [Collection("Serial")]
    public class ConfigurationTests
    {
        private static readonly Dictionary<string, string> AppSettings = new Dictionary<string, string> { ["BufferSize"] = "32", ["MaxUploadRetries"] = "many" };

        [Fact]
        public void UserValuesOutliveTheProcessAndWinOverAppSettings()
        {
            var keys = new[] { "Username", "Password", "SaveCredentials", "NodeCacheTimeout", "SendLogsType", "MaxRecoveryStoreSize", "BufferSize" };
            var registry = TestHost.Start(AppSettings).Get<IRegistryHelper>();
            try
            {
                var configuration = TestHost.Start(AppSettings).Get<IConfiguration>();
                Assert.Equal(32, configuration.BufferSize);
                Assert.Equal(3, configuration.MaxUploadRetries); // not a number: the default

                configuration.Username = "ann";
                configuration.Password = "s3cret";
                configuration.NodeCacheTimeout = TimeSpan.FromSeconds(90);
                configuration.SendLogsType = SendLogsType.OpenFolder;
                configuration.MaxRecoveryStoreSize = 2.5m;
                configuration.BufferSize = 128;

                var next = TestHost.Start(AppSettings).Get<IConfiguration>();
                Assert.Equal("ann", next.Username);
                Assert.Equal("s3cret", next.Password);
                Assert.DoesNotContain("s3cret", Encoding.UTF8.GetString(Convert.FromBase64String((string)registry.GetValue("Password"))));
                Assert.Equal(TimeSpan.FromSeconds(90), next.NodeCacheTimeout);
                Assert.Equal(SendLogsType.OpenFolder, next.SendLogsType);
                Assert.Equal(2.5m, next.MaxRecoveryStoreSize);
                Assert.Equal(128, next.BufferSize);

                next.SaveCredentials = false;
                next.Password = "other";
                Assert.Null(registry.GetValue("Password"));
                Assert.Equal(string.Empty, TestHost.Start(AppSettings).Get<IConfiguration>().Password);
            }
            finally
            {
                foreach (var key in keys) registry.DeleteValue(key);
            }
        }

        [Fact]
        public void MigrateRegistryCopiesTheOldCompanysValuesOnce()
        {
            var configuration = TestHost.Start(AppSettings).Get<IConfiguration>();
            var registry = TestHost.Start(AppSettings).Get<IRegistryHelper>();
            try
            {
                registry.SetValue("Url", "http://127.0.0.1:9/old", "Welneren");
                configuration.MigrateRegistry();
                Assert.Equal("http://127.0.0.1:9/old", configuration.Url);
                Assert.Equal(1, registry.GetValue<int>("migratesetting", 0, "Welneren"));

                configuration.Url = "http://127.0.0.1:9/new";
                configuration.MigrateRegistry();
                Assert.Equal("http://127.0.0.1:9/new", configuration.Url);
            }
            finally
            {
                registry.DeleteValue("Url");
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Welneren", false);
            }
        }

        [Fact]
        public void EncryptedDataReadsBackOnlyWithItsKey()
        {
            var plain = Encoding.UTF8.GetBytes(new string('x', 100));
            var encrypted = new MemoryStream();
            Encryption.Encrypt(new MemoryStream(plain), encrypted, "key one");

            byte[] Read(string key, int length)
            {
                try { return ((MemoryStream)Decryption.DecryptToStream(new MemoryStream(encrypted.ToArray(), 0, length), key)).ToArray(); }
                catch (CryptographicException) { return null; }
            }

            Assert.Equal(plain, Read("key one", (int)encrypted.Length));
            Assert.NotEqual(plain, Read("key two", (int)encrypted.Length)); // fails, or gives other bytes
            Assert.Null(Read("key one", 20));
        }
    }
}
