/*
 * Marks a property as mandatory; the attribute carries no data.
 */
using System;

namespace Silverlight_renroto.Core.Attributes
{
	[AttributeUsage(AttributeTargets.Property)]
	public class MandatoryAttribute : Attribute
	{
	}
}
