/*
 * Sends five player pings and one download trace for the signed-in account, then checks the line
 * the test server logs for each and the last played video the server reports.
 */
using System;
using System.Threading.Tasks;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Services;
using Xunit;

namespace Silverlight_renroto.Tests
{
	[Collection("App")]
	public class TrackingTests
	{
		private readonly AppFixture app;

		public TrackingTests(AppFixture app)
		{
			this.app = app;
		}

		[Fact]
		public async Task PlayerAndDownloadActionsReachTheServerWithIdAndTimeCode()
		{
			var tracking = IoC.Get<ITrackingWebService>();
			Assert.True(await AccountTests.SignIn());

			await tracking.TracePlayerActionAsync(PlayerPingType.Start, "v2", TimeSpan.FromSeconds(42.7));
			await tracking.TracePlayerActionAsync(PlayerPingType.Pause, "v2", TimeSpan.FromSeconds(50));
			await tracking.TracePlayerActionAsync(PlayerPingType.Unpause, "v2", TimeSpan.FromSeconds(51));
			await tracking.TracePlayerActionAsync(PlayerPingType.Seek, "v2", TimeSpan.FromMinutes(2));
			await tracking.TracePlayerActionAsync(PlayerPingType.Stop, "v2", TimeSpan.FromMinutes(3));
			await tracking.TraceDownloadActionAsync("v1");

			// The download trace, sent last, is awaited; the two trailing spaces are the empty
			// fields it logs after the id.
			await AppFixture.Until(() => app.ServerOutput.Contains("trace download v1  "));
			// Time codes are sent as whole seconds: 42.7 s is logged as 42.
			Assert.Contains("trace start v2 42 anna@videoshop.example", app.ServerOutput);
			Assert.Contains("trace pause v2 50 ", app.ServerOutput);
			// Unpause is logged as start-after-pause.
			Assert.Contains("trace start-after-pause v2 51 ", app.ServerOutput);
			// Two minutes is logged as 120 and, below, three minutes as 180.
			Assert.Contains("trace seek v2 120 ", app.ServerOutput);
			Assert.Contains("trace stop v2 180 ", app.ServerOutput);
			// The server reports the last started video, v2.
			Assert.Equal("v2", (await IoC.Get<IVideoWebService>().GetLastPlayedVideo()).Id);
		}
	}
}
