// Stand-in for the maker's licence crypto settings (MelsaRa.License.ClientLib.Crypto.CryptoClient): holds the public key the app sets.
namespace MelsaRa.License.ClientLib.Crypto;

public static class CryptoClient
{
    public static string? PK { get; set; }
}
