using System;
using System.Threading;
using Configuration;
using Xunit;

namespace YouTubeByClick.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void SettingsSurviveSaveAndAFreshLoad()
        {
            ConfigurationManager settings = ConfigurationManager.Instance;
            settings.Language = "de";
            settings.QueueSize = 3;
            settings.LiveVideoMode = LiveVideoMode.Separated;
            settings.ProxyIP = "proxy.local";
            settings.UseDefaultProxy = false;
            settings.Save();

            // The nonpublic constructor builds a second instance, so every value checked must come
            // from what Save wrote, not from the shared Instance.
            ConfigurationManager loaded = (ConfigurationManager)Activator.CreateInstance(typeof(ConfigurationManager), true);

            Assert.Equal("de", loaded.Language);
            Assert.Equal(3, loaded.QueueSize);
            Assert.Equal(LiveVideoMode.Separated, loaded.LiveVideoMode);
            Assert.Equal("proxy.local", loaded.ProxyIP);
            Assert.False(loaded.UseDefaultProxy);
            Assert.Equal(settings.MachineId, loaded.MachineId);
            // This test never sets ConvertQueueSize, so int.MaxValue is the value the load gives
            // it.
            Assert.Equal(int.MaxValue, loaded.ConvertQueueSize);
        }

        [Fact]
        public void OfflineTheLicenceIsNoConnectionAndTheProgramLimited()
        {
            // The proxy serves no pages, so the configuration server is out of reach. The load
            // must still end, and within 60 seconds.
            using (new SiteProxy())
            {
                ManualResetEvent loaded = new ManualResetEvent(false);
                GlobalConfiguration.Instance.OnConfigurationLoaded += (sender, e) => loaded.Set();
                GlobalConfiguration.Instance.LoadConfigAsync();

                Assert.True(loaded.WaitOne(TimeSpan.FromSeconds(60)));
                Assert.Equal(License.NoConnection, GlobalConfiguration.Instance.License);
                Assert.True(GlobalConfiguration.Instance.Limited);
            }
        }

        [Fact]
        public void Md5GivesTheKnownHash()
        {
            // These are the well-known MD5 digests, as 32 lowercase hex digits without separators.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", GlobalConfiguration.MD5("abc"));
            Assert.Equal("d41d8cd98f00b204e9800998ecf8427e", GlobalConfiguration.MD5(""));
        }
    }
}
