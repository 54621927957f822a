/*
 * Reads the key id from a PlayReady header given as XML.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace Silverlight_renroto.Core.Helpers
{
	public static class PlayreadyHelper
	{
		public static Guid? ExtractKID(string header)
		{
			var kid = XElement.Parse(header).Descendants().FirstOrDefault(e => e.Name.LocalName == "KID");
			// Takes the first element named KID at any depth, ignoring its namespace, and turns
			// its base64 value into a Guid; a header with no KID gives null.
			return kid == null ? (Guid?)null : new Guid(Convert.FromBase64String(kid.Value));
		}
	}
}
