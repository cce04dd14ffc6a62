using System;

namespace Motorola
{
	/// <summary>
	/// Marks a property that Util.Write and Util.Read put on the wire, in ascending Order.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class StructFieldAttribute : Attribute
	{
		/// <summary>
		/// Orders need not be contiguous; only how they sort matters.
		/// </summary>
		public int Order { get; set; }
	}
}
