/*
 * Writes a list holding one long VideoItem as JSON, then writes a shorter list over it through an
 * OpenOrCreate stream, which does not truncate the file, and checks that reading back gives
 * exactly the second item, still typed as VideoItem, with no leftover title.
 */
using System.Collections.Generic;
using System.IO;
using Silverlight_renroto.Core.Impl.Extensions;
using Silverlight_renroto.Core.Model;
using Xunit;

namespace Silverlight_renroto.Tests
{
	public class JsonStreamExtensionsTests
	{
		[Fact]
		public void WritingOverLongerJsonKeepsTypesAndCutsTheRest()
		{
			var path = Path.GetTempFileName();
			using (var file = File.Open(path, FileMode.OpenOrCreate))
				file.WriteAsJson(new List<object> { new VideoItem { Id = "v1", Title = "A title long enough to leave a tail" } });
			using (var file = File.Open(path, FileMode.OpenOrCreate))
				file.WriteAsJson(new List<object> { new VideoItem { Id = "v2" } });

			var read = File.OpenRead(path).ReadFromJson<List<object>>();

			var video = Assert.IsType<VideoItem>(Assert.Single(read));
			Assert.Equal("v2", video.Id);
			Assert.Null(video.Title);
		}
	}
}
