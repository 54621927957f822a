/*
 * Plain holders for stored app settings and per-user data such as the auth token, volume and
 * played video ids.
 */
using System;
using System.Collections.Generic;
using Silverlight_renroto.Core.Model.Api;

namespace Silverlight_renroto.Core.Model
{
	public class Settings
	{
		public string VideoStoreRoot { get; set; }

		public bool DisplayNotifications { get; set; }

		public Uri LastPrerollUri { get; set; }

		/// <summary>
		/// This is a nullable Guid, whereas ISettingsManager.DeviceId is a string.
		/// </summary>
		public Guid? DeviceId { get; set; }
	}

	public class UserAppInfo
	{
		public string LastAuthToken { get; set; }

		public string Email { get; set; }

		public UserResponse UserInfos { get; set; }

		public double? VolumeLevel { get; set; }

		public List<string> PlayedVideosIds { get; set; }

		public string DeviceDetails { get; set; }
	}
}
