/*
 * Polls a probe URL on a DispatcherTimer to track internet access, four seconds after each check
 * ends. Each check updates HasInternetAccess, which sends InternetConnectivityChanged when the
 * value changes. It then completes the one-time first-check source and every waiter queued by
 * WaitNextInternetCheck. Start must run first, because it creates the timer that PingNcsi stops
 * and restarts.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;
using NExtensions;
using NExtensions.Connectivity;
using NExtensions.InversionOfControl;
using NExtensions.Messaging;
using TaskExtensions = NExtensions.TaskExtensions;

namespace Silverlight_renroto.Core.Impl.Services
{
	public class NetworkConnectivity : INetworkConnectivity
	{
		private const int TIMER_PERIOD = 4;

		private bool hasInternetAccess;
		private readonly List<TaskCompletionSource<bool>> completionList = new List<TaskCompletionSource<bool>>();
		private readonly TaskCompletionSource<bool> firstCheckCompletionSource = new TaskCompletionSource<bool>(); 

		private DispatcherTimer pingTimer;

		public bool HasInternetAccess
		{
			get { return hasInternetAccess; }
			set
			{
				// A new value is stored and announced only when it differs and a messenger is
				// registered.
				if (hasInternetAccess != value && IoC.IsRegistered<IMessenger>())
				{
					hasInternetAccess = value;
					IoC.Get<IMessenger>().Send(new InternetConnectivityChanged());
				}
			}
		}

		public void Start()
		{
			// Access is assumed at start, so a successful first probe raises no change message.
			hasInternetAccess = true;
			pingTimer = new DispatcherTimer();
			pingTimer.Tick += PingNcsi;
			pingTimer.Interval = TimeSpan.FromSeconds(TIMER_PERIOD);

			PingNcsi().NotAwaited();
		}

		public async Task<bool> WaitFirstInternetCheck()
		{
			await firstCheckCompletionSource.Task;
			return HasInternetAccess;
		}

		/// <summary>
		/// Wait until the next internet check is performed. (e.g. while internet access is available, the notification is never raised)
		/// </summary>
		/// <returns>The result of the internet check: <see cref="true"/> if there is internet access, <see cref="false"/> otherwise.</returns>
		public Task<bool> WaitNextInternetCheck()
		{
			var tcs = new TaskCompletionSource<bool>();

			lock (completionList)
			{
				completionList.Push(tcs);
			}

			return tcs.Task;
		}

		private async void PingNcsi(object sender, EventArgs e)
		{
			await PingNcsi();
		}

		private async Task PingNcsi()
		{
			// Stopping here and restarting in finally means probes never overlap. The next probe
			// comes four seconds after this one ends, whether it succeeded or failed.
			if (pingTimer.IsEnabled)
			{
				pingTimer.Stop();
			}

			var webclient = new WebClient();
			try
			{
				// A set environment variable overrides the probe URL, and the fresh Guid makes
				// each request URL distinct. Access counts only on an exact text match.
				var pingResponse = await webclient.DownloadStringTaskAsync(new Uri((Environment.GetEnvironmentVariable("VIDEOSHOP_NCSI_URL") ?? "http://www.msftncsi.com/ncsi.txt") + "?id=" + Guid.NewGuid()));
				HasInternetAccess = pingResponse == "Microsoft NCSI";
			}
			catch (Exception)
			{
				HasInternetAccess = false;
			}
			finally
			{
				var resultOfCheck = HasInternetAccess;
				firstCheckCompletionSource.TrySetResult(resultOfCheck);
				TaskCompletionSource<bool>[] completionListCopy;
				// Waiters are taken and cleared under the lock but completed outside it. Any
				// waiter added after the clear waits for the next check.
				lock (completionList)
				{
					completionListCopy = completionList.ToArray();
					completionList.Clear();
				}
				foreach (var tcs in completionListCopy)
				{
					tcs.TrySetResult(resultOfCheck);
				}

				pingTimer.Start();
			}
		}
	}
}
