// Stand-in for the maker's shared library MelsaRa.Shared.Lib.Base.Logging.Internals: the process-wide logger
// slot. Nothing is logged while it is null; the service's RegistryChangeLogger sets it.
namespace MelsaRa.Shared.Lib.Base.Logging;

public static class Internals
{
    public static Logger? Log { get; set; }
}
