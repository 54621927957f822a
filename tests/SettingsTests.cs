/*
 * Turns a setting off in the App's settings manager, builds a second SettingsManager as a
 * restarted App would, and checks that it reads back the same values, including the preroll URI
 * the fixture waited for. The finally block then turns the setting back on for the other tests in
 * the collection.
 */
using System;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Impl.Services;
using Silverlight_renroto.Core.Services;
using Xunit;

namespace Silverlight_renroto.Tests
{
	[Collection("App")]
	public class SettingsTests
	{
		private readonly AppFixture app;

		public SettingsTests(AppFixture app)
		{
			this.app = app;
		}

		[Fact]
		public void SettingsAreKeptAcrossARestart()
		{
			var settings = IoC.Get<ISettingsManager>();
			var deviceId = settings.DeviceId;
			settings.DisplayNotifications = false;
			try
			{
				var restarted = new SettingsManager();

				Assert.False(restarted.DisplayNotifications);
				Assert.Equal(deviceId, restarted.DeviceId);
				Assert.Equal(deviceId, settings.DeviceId);
				Assert.Equal(new Uri(app.ServerUri + "media/preroll.mp4"), restarted.LastPrerollUri);
				Assert.Equal(settings.VideoStoreRoot, restarted.VideoStoreRoot);
				Assert.EndsWith("videoshop", restarted.VideoStoreRoot);
				Assert.Equal("1.0.0.0", restarted.Version);
			}
			finally
			{
				settings.DisplayNotifications = true;
			}
		}
	}
}
