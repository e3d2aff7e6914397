// Stand-in for the maker's licensing library MelsaRa.License.SharedLib.Data.OOUpdateInformationV2: the answer of
// the maker's update server to an update query.
namespace MelsaRa.License.SharedLib.Data;

public class OOUpdateInformationV2
{
    /// <summary>Whether the answer arrived complete and can be used.</summary>
    public bool IsDataValid { get; set; }
}
