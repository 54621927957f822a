/*
 * Contract for persisted settings, where the device id and version are read-only strings.
 */
using System;

namespace Silverlight_renroto.Core.Services
{
	public interface ISettingsManager
	{
		string VideoStoreRoot { get; set; }

		bool DisplayNotifications { get; set; }

		Uri LastPrerollUri { get; set; }

		string DeviceId { get; }

		string Version { get; }
	}
}
