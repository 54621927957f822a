using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.Connectivity;
using NExtensions.InversionOfControl;
using Xunit;

namespace Silverlight_renroto.Tests
{
	[Collection("App")]
	public class NetworkConnectivityTests
	{
		private readonly AppFixture app;

		public NetworkConnectivityTests(AppFixture app)
		{
			this.app = app;
		}

		/// <summary>
		/// Two checks are awaited because the first may already be running with the old address;
		/// only the second is certain to use the new one.
		/// </summary>
		public static async Task<bool> PointNcsiAt(string uri)
		{
			Environment.SetEnvironmentVariable("VIDEOSHOP_NCSI_URL", uri);
			await IoC.Get<INetworkConnectivity>().WaitNextInternetCheck();
			return await IoC.Get<INetworkConnectivity>().WaitNextInternetCheck();
		}

		[Fact]
		public async Task ChecksAnswerWhetherTheNcsiPageIsReachableAndTellEveryChange()
		{
			var network = IoC.Get<INetworkConnectivity>();
			var changes = 0;
			// The test registers itself as the recipient, so the finally block can unregister it
			// and restore the address for later tests.
			IoC.Get<IMessenger>().Register<InternetConnectivityChanged>(this, m => changes++);
			try
			{
				Assert.True(await network.WaitFirstInternetCheck());
				Assert.True(await network.WaitNextInternetCheck());

				Assert.False(await PointNcsiAt("http://127.0.0.1:1/ncsi.txt"));
				Assert.False(network.HasInternetAccess);
				// Only one change is expected here, because the two earlier checks that both
				// returned true added none.
				Assert.Equal(1, changes);

				Assert.True(await PointNcsiAt(app.ServerUri + "ncsi.txt"));
				Assert.Equal(2, changes);
			}
			finally
			{
				IoC.Get<IMessenger>().Unregister(this);
				Environment.SetEnvironmentVariable("VIDEOSHOP_NCSI_URL", app.ServerUri + "ncsi.txt");
			}
		}
	}
}
