/*
 * Contract for reporting player actions, with a timecode, and download actions for a content id.
 */
using System;
using System.Threading.Tasks;
using Silverlight_renroto.Core.Model;

namespace Silverlight_renroto.Core.Services
{
	public interface ITrackingWebService
	{
		Task TracePlayerActionAsync(PlayerPingType playerPingType, string contentId, TimeSpan timecode);

		Task TraceDownloadActionAsync(string contentId);
	}
}
