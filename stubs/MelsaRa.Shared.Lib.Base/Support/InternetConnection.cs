// Stand-in for the maker's shared library MelsaRa.Shared.Lib.Base.Support.InternetConnection: whether the machine
// has a working network connection.
using System.Net.NetworkInformation;

namespace MelsaRa.Shared.Lib.Base.Support;

public static class InternetConnection
{
    public static bool IsConnected => NetworkInterface.GetIsNetworkAvailable();
}
