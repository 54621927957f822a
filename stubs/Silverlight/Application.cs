// Stand-in for the Silverlight runtime's Application, MessageBox, StreamResourceInfo and the browser's client HTTP stack.
// GetResourceStream reads "/Assembly;component/path" pack URIs from that assembly's embedded resources; MessageBox
// writes its text to standard output; RaiseStartup is the host's part that Silverlight's plug-in plays.
using System.IO;
using System.Linq;
using System.Windows.Resources;

namespace System.Windows
{
	public class Application
	{
		public Application()
		{
			Current = this;
		}

		public static Application Current { get; private set; }

		public event EventHandler Startup;

		public void RaiseStartup()
		{
			Startup?.Invoke(this, EventArgs.Empty);
		}

		public static StreamResourceInfo GetResourceStream(Uri uriResource)
		{
			var parts = uriResource.OriginalString.TrimStart('/').Split(new[] { ";component/" }, 2, StringSplitOptions.None);
			var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == parts[0]);
			var stream = assembly?.GetManifestResourceStream(parts[1]);
			return stream == null ? null : new StreamResourceInfo(stream);
		}
	}

	public static class MessageBox
	{
		public static void Show(string messageBoxText)
		{
			Console.WriteLine(messageBoxText);
		}
	}
}

namespace System.Windows.Resources
{
	public class StreamResourceInfo
	{
		public StreamResourceInfo(Stream stream)
		{
			Stream = stream;
		}

		public Stream Stream { get; private set; }
	}
}

namespace System.Net.Browser
{
	public static class WebRequestCreator
	{
		public static IWebRequestCreate ClientHttp { get; } = new ClientHttpCreator();

		private class ClientHttpCreator : IWebRequestCreate
		{
			public WebRequest Create(Uri uri)
			{
				return WebRequest.CreateHttp(uri);
			}
		}
	}
}
