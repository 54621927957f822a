/*
 * Exposes three read-only configuration strings: API host, app folder and protocol.
 */
namespace Silverlight_renroto.Core.Configuration
{
	public interface IConfiguration
	{
		string ApiServiceHost { get; }

		string AppFolder { get; }

		string AppProtocol { get; }
	}
}
