/*
 * Holds a server address, room and secret, converts them to and from pipe-separated text, and
 * reads feature flags from the server URL's query string.
 */
using System;
using System.Linq;
#nullable disable
internal record Invitation(string Server, string Room, byte[] Secret)
{
	public bool SupportsCompleteClicks => HasOption("clicks=2");
	public bool SupportsMinimize => HasOption("minimize=1");
	public bool SupportsSharingWindowMinimize => HasOption("sharingWindow=1");
	public bool ConfirmsKeys => HasOption("keyReply=1");
	public bool ConfirmsClicks => HasOption("clickReply=1");
	public bool ConfirmsCommands => HasOption("confirm=1");

	/// <summary>
	/// Matches whole query items exactly: for "?clicks=2&amp;confirm=1" only "clicks=2" and
	/// "confirm=1" count, and "clicks=1" would not.
	/// </summary>
	bool HasOption(string option)
		=> new Uri(this.Server).Query.TrimStart('?').Split('&').Contains(option);
	public override string ToString()
		=> string.Join("|", [this.Server, this.Room, Convert.ToHexString(this.Secret)]);

	public static Invitation Parse(string text)
	{
		var parts = text.Trim().Split('|');
		if (parts.Length != 3 || parts[1].Length != 32 || parts[2].Length != 64)
			throw new FormatException("Invalid invitation / الدعوة غير صحيحة");
		// Decoded only so that a room that is not hex throws FormatException.
		Convert.FromHexString(parts[1]);
		return new Invitation(parts[0], parts[1].ToUpperInvariant(), Convert.FromHexString(parts[2]));
	}
}
