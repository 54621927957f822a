/*
 * Shows a notification about a video as a message box built from a localized text template.
 */
using System.Windows;
using Silverlight_renroto.Core.Model;
using Silverlight_renroto.Core.Resources;
using Silverlight_renroto.Core.Services;

namespace Silverlight_renroto.Core.Impl.Services
{
	public class NotificationManager : INotificationManager
	{
		public void ShowNotification(VideoItem video, NotificationType type)
		{
			// The key is, for example, "notification_DownloadStarted", and {0} in that text
			// receives the title.
			MessageBox.Show(string.Format(TextResources.Instance["notification_" + type], video.Title));
		}
	}
}
