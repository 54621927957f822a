/*
 * Contract for showing a notification of a given kind about a video.
 */
using Silverlight_renroto.Core.Model;

namespace Silverlight_renroto.Core.Services
{
	public interface INotificationManager
	{
		void ShowNotification(VideoItem video, NotificationType type);
	}
}
