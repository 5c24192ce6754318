using System;
using System.ComponentModel;

namespace Ixmebex.Communication
{
    /// <summary>
	/// Enum for the function of a serial port
	/// </summary>
	public enum PortFunction
	{
		/// <summary>
		/// The description text differs from the member name ("serial" vs Serial), so map through
		/// DescriptionAttribute, not ToString or Enum.Parse.
		/// </summary>
		[Description("serial")]
		Serial,

		[Description("trigger")]
		Trigger,

		[Description("UTC")]
		UTC,

		[Description("simUTC")]
		simUTC,
	};
}
