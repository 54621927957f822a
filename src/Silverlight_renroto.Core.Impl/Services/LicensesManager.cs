/*
 * Queries the platform's stored media licenses for each video id on the UI dispatcher, caches the
 * latest result per id, and broadcasts each successful query as a LicenseStateChangedMessage.
 * GetLicenses reads only that cache, so it returns null until CheckLicense has succeeded for that
 * id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GalaSoft.MvvmLight.Messaging;
using NExtensions.InversionOfControl;
using Silverlight_renroto.Core.Messaging;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Impl.Services
{
	public class LicensesManager : ILicensesManager
	{
		private readonly Dictionary<Guid, MediaLicense[]> idsToLicensesDic = new Dictionary<Guid, MediaLicense[]>();

		public System.Threading.Tasks.Task<MediaLicense[]> CheckLicense(Guid videoId)
		{
			var tcs = new System.Threading.Tasks.TaskCompletionSource<MediaLicense[]>();
			// The query runs on the UI dispatcher and hands its result back through the completion
			// source. A failure sets null rather than faulting the task and leaves any cached
			// entry unchanged.
			Deployment.Current.Dispatcher.InvokeAsync(() =>
			{
				try
				{
					MediaLicense[] licenses;
					licenses = LicenseManagement.SelectLicenses(videoId).ToArray();
					if (idsToLicensesDic.ContainsKey(videoId))
					{
						idsToLicensesDic[videoId] = licenses;
					}
					else
					{
						idsToLicensesDic.Add(videoId, licenses);
					}
					IoC.Get<IMessenger>()
						.Send(new LicenseStateChangedMessage()
						{
							KeyId = videoId,
							Licenses = licenses
						});
					tcs.SetResult(licenses);
				}
				catch
				{
					tcs.SetResult(null);
				}
			});
			return tcs.Task;
		}

		public MediaLicense[] GetLicenses(Guid videoId)
		{
			MediaLicense[] licenses = null;
			idsToLicensesDic.TryGetValue(videoId, out licenses);
			return licenses;
		}

		public async void LoadLicenses(IEnumerable<Guid> videoIds)
		{
			// Ids are checked one at a time, and each check waits for the previous one to finish.
			foreach (var id in videoIds)
			{
				await CheckLicense(id);
			}
		}
	}
}
