// Stand-in for the maker's licensing library MelsaRa.License.SharedLib.Data.UpdateCheck: the persisted state of the
// online update check. The underscore members hold versions as text for serialisation.
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using MelsaRa.Shared.Lib.Base.Config;

namespace MelsaRa.License.SharedLib.Data;

public class UpdateCheck
{
    public bool DoCheckOnline { get; set; } = true;

    public string? _VersionChecked { get; set; }

    public bool IsUpdateAvailable { get; set; }

    public bool IgnoreThisUpdate { get; set; }

    public bool IgnoreAllUpdates { get; set; }

    public bool IsMajorUpdate { get; set; }

    public bool IsCriticalUpdate { get; set; }

    public string? _NewVersionAvailable { get; set; }

    public DateTime? TimeStampLastCheck { get; set; }

    public string? NewName { get; set; }

    [JsonIgnore]
    [XmlIgnore]
    public Version? NewVersionAvailable => Version.TryParse(_NewVersionAvailable, out Version? v) ? v : null;

    /// <summary>True when the running product is at least the newest version the check found.</summary>
    [JsonIgnore]
    [XmlIgnore]
    public bool IsProductCurrent => NewVersionAvailable is Version newest && Version.Parse(Product.VersionString) >= newest;
}
