using System;

/// <summary>
/// Collects product-specific values used by the 快连连 customizations.
/// </summary>
internal static class ProductInfo
{
	/// <summary>
	/// Fixed product identifier; the service folders and name prefixes use the same text written
	/// inline.
	/// </summary>
	public const string Id = "KuaiLianLian05";
	public const string DisplayName = "快连连";
	public const string Version = "0.5.26";
	public const string Channel = "standalone-05";
	public const string InstallerVariant = "Standalone";

	/// <summary>
	/// Always true in this build.
	/// </summary>
	public static bool UsesOriginalV2rayN
	{
		get { return true; }
	}
}
