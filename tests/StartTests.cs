/*
 * Tests of start-up configuration: the remote configuration, texts, logo and preroll the app
 * fetched at start are checked on disk under the app's data folder and through the configuration
 * services. One test locks the saved logo to show that a failed save does not stop configuration
 * loading. Another replaces the saved configuration file with a partial one and restores it in a
 * finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NExtensions.Connectivity;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Helpers;
using Silverlight_renroto.Core.Impl.Services;
using Silverlight_renroto.Core.Resources;
using Silverlight_renroto.Core.Services;
using Xunit;

namespace Silverlight_renroto.Tests
{
	[Collection("App")]
	public class StartTests
	{
		private readonly AppFixture app;

		public StartTests(AppFixture app)
		{
			this.app = app;
		}

		private string AppFolder
		{
			// Data folder under the fixture's home directory, following the .local/share layout.
			get { return Path.Combine(app.Home, ".local", "share", "videoshop"); }
		}

		[Fact]
		public async Task StartLoadsRemoteConfigurationTextsLogoAndPreroll()
		{
			var configuration = IoC.Get<IConfigurationManager>().ApiConfiguration;
			Assert.Equal(new Uri(app.ServerUri + "media/preroll.mp4"), configuration.PrerollUrl);
			Assert.True(configuration.PrerollRequired);
			// The server address in srvconfig.dat shows that the remote configuration was saved to
			// disk.
			Assert.Contains("127.0.0.1", File.ReadAllText(Path.Combine(AppFolder, "srvconfig.dat")));
			Assert.Equal("This account already plays on as many devices as it may.", TextResources.Instance["error_too_many_devices"]);
			Assert.True(IoC.Get<INetworkConnectivity>().HasInternetAccess);

			var logo = app.Download("media/logo.png");
			// The logo is saved in the background after start, so the test waits for both the file
			// and the in-memory bytes.
			await AppFixture.Until(() => File.Exists(Path.Combine(AppFolder, "logo.dat")) && IoC.Get<ConfigurationHelper>().LogoBytes.SequenceEqual(logo));
			Assert.Equal(logo, File.ReadAllBytes(Path.Combine(AppFolder, "logo.dat")));

			var preroll = new MemoryStream();
			using (var stored = await IoC.Get<IConfigurationManager>().GetStoredPreroll())
				stored.CopyTo(preroll);
			Assert.Equal(app.Download("media/preroll.mp4"), preroll.ToArray());
		}

		[Fact]
		public async Task ALogoThatCannotBeSavedLeavesTheProgramRunning()
		{
			var logo = Path.Combine(AppFolder, "logo.dat");
			// Waiting first ensures the app's own logo write has finished before the file is
			// locked.
			await AppFixture.Until(() => File.ReadAllBytes(logo).SequenceEqual(app.Download("media/logo.png")));
			// FileShare.None makes any other open of logo.dat fail while this handle is held.
			using (var held = File.Open(logo, FileMode.Open, FileAccess.Read, FileShare.None))
			{
				Assert.Equal(LoadConfigurationResult.OK, await new ConfigurationManager().LoadRemoteConfiguration());
				// The delay stays inside the using block, keeping the file locked while any logo
				// save started by the load runs.
				await Task.Delay(2000);
			}
		}

		[Fact]
		public void LocalConfigurationKeepsMandatoryValuesTheSavedOneLacks()
		{
			var saved = Path.Combine(AppFolder, "srvconfig.dat");
			var remote = File.ReadAllText(saved);
			try
			{
				// Saved configuration whose PlayerLogo is null.
				File.WriteAllText(saved, "{\"PlayerLogo\":null,\"PrerollUrl\":\"http://127.0.0.1:1/p.mp4\",\"PrerollRequired\":true}");
				var manager = new ConfigurationManager();

				manager.LoadLocalConf();

				// The null logo falls back to the local default, while the preroll values come
				// from the saved file.
				Assert.Equal(new Uri("https://www.videoshop.example/media/logo.png"), manager.ApiConfiguration.PlayerLogo);
				Assert.Equal(new Uri("http://127.0.0.1:1/p.mp4"), manager.ApiConfiguration.PrerollUrl);
				Assert.True(manager.ApiConfiguration.PrerollRequired);
			}
			finally
			{
				// Puts back the real saved configuration for later tests.
				File.WriteAllText(saved, remote);
			}
		}
	}
}
