namespace MelsaRa.ShutUp10.Lib.Premium.Logic;

/// <summary>
/// Decision logic for the daily silent-mode update notification.
/// </summary>
public static class UpdateNotificationLogic
{
	/// <summary>
	/// Decides whether the daily silent-mode update notification should fire.
	/// Fires only when the latest check confirmed the product is current AND
	/// there is a concrete version string to compare against AND that exact
	/// version hasn't already been announced. A new version string re-fires.
	/// </summary>
	/// <param name="isProductCurrent">Result of the signature check; null if never checked.</param>
	/// <param name="versionChecked">The version the last check ran against; null/empty if never checked.</param>
	/// <param name="lastSeenUpdateVersion">The version the notification last fired for; null/empty if never fired.</param>
	public static bool ShouldShowNotification(bool? isProductCurrent, string? versionChecked, string? lastSeenUpdateVersion)
	{
		// Only notify when we actually know the product is current
		if (isProductCurrent != true)
			return false;

		// Nothing to announce against if no check has ever run
		if (string.IsNullOrWhiteSpace(versionChecked))
			return false;

		// Already announced this exact version - don't repeat daily
		if (string.Equals(lastSeenUpdateVersion, versionChecked, StringComparison.OrdinalIgnoreCase))
			return false;

		// A null or empty last-seen value never equals a non-blank versionChecked, so the first
		// confirmed check fires. Surrounding whitespace makes versions differ.
		return true;
	}
}
