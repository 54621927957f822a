/*
 * Contract for checking, reading and loading media licences keyed by a Guid.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Media;

namespace Silverlight_renroto.Core.Services
{
	public interface ILicensesManager
	{
		Task<MediaLicense[]> CheckLicense(Guid videoId);

		MediaLicense[] GetLicenses(Guid videoId);

		void LoadLicenses(IEnumerable<Guid> videoIds);
	}
}
