// Stand-in for Silverlight's PlayReady client (System.Windows.Media): the licence server always refuses, so
// AcquireLicenseCompleted, raised on the UI thread, always carries an Error, and the local licence store holds no licence.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace System.Windows.Media
{
	public class MediaLicense
	{
		public bool Usable { get; private set; }

		public DateTime? ExpirationDate { get; private set; }
	}

	public static class LicenseManagement
	{
		public static IEnumerable<MediaLicense> SelectLicenses(Guid keyId)
		{
			return Enumerable.Empty<MediaLicense>();
		}
	}

	public class LicenseAcquirer
	{
		public string ChallengeCustomData { get; set; }

		public event EventHandler<AsyncCompletedEventArgs> AcquireLicenseCompleted;

		public void AcquireLicenseAsync(byte[] mediaStreamHeader)
		{
			var refusal = new InvalidOperationException("The licence server refused the licence request.");
			Deployment.Current.Dispatcher.BeginInvoke(() => AcquireLicenseCompleted?.Invoke(this, new AsyncCompletedEventArgs(refusal, false, null)));
		}
	}
}
