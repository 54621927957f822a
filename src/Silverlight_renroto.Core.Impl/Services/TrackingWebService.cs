/*
 * Posts player and download tracking events to the API host as fire-and-forget calls. Each method
 * swallows every exception, including the ArgumentOutOfRangeException thrown for an unmapped
 * PlayerPingType, so tracking failures never reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Impl.Services
{
	public class TrackingWebService : WebServiceBase, ITrackingWebService
	{
		private const string ContentIdParam = "id";
		private const string TimecodeParam = "timecode";

		private const string TraceApiMethod = "trace";
		private const string TraceDownloadAction = "download";

		public async Task TracePlayerActionAsync(PlayerPingType playerPingType, string contentId, TimeSpan timecode)
		{
			try
			{
				// The timecode is sent as whole seconds, truncated by the int cast: 90.7 seconds
				// becomes 90.
				var data = new Dictionary<string, object>
				{
					{ ContentIdParam, contentId },
					{ TimecodeParam, (int)timecode.TotalSeconds }
				};
				await Post(new Uri(Configuration.ApiServiceHost + GetApiMethodForPlayerPingType(playerPingType)), args: data);
			}
			catch
			{
			}
		}

		public async Task TraceDownloadActionAsync(string contentId)
		{
			try
			{
				var data = new Dictionary<string, object>
				{
					{ ContentIdParam, contentId }
				};
				await Post(new Uri(Configuration.ApiServiceHost + TraceApiMethod + "/" + TraceDownloadAction), args: data);
			}
			catch
			{
			}
		}

		private string GetApiMethodForPlayerPingType(PlayerPingType playerPingType)
		{
			// Each ping type maps to a path under "trace"; for example, Unpause yields
			// "trace/start-after-pause". The map is rebuilt on every call.
			Dictionary<PlayerPingType, string> playerPingTypeToApiMethod = new Dictionary<PlayerPingType, string>()
			{
				{ PlayerPingType.Start, "start" },
				{ PlayerPingType.Pause, "pause" },
				{ PlayerPingType.Unpause, "start-after-pause" },
				{ PlayerPingType.Stop, "stop" },
				{ PlayerPingType.Seek, "seek" },
			};
			string apiMethod;
			if (playerPingTypeToApiMethod.TryGetValue(playerPingType, out apiMethod))
			{
				return string.Format("{0}/{1}", TraceApiMethod, apiMethod);
			}
			
			throw new ArgumentOutOfRangeException("playerPingType");
		}
	}
}
