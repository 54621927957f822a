/*
 * Holds logo bytes and gives access to the shared TextResources instance.
 */
using Silverlight_renroto.Core.Resources;

namespace Silverlight_renroto.Core.Helpers
{
	public class ConfigurationHelper
	{
		public byte[] LogoBytes { get; set; }

		public TextResources TextResources
		{
			get { return TextResources.Instance; }
		}
	}
}
