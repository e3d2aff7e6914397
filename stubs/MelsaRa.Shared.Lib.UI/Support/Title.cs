// Stand-in for the maker's window title helper (MelsaRa.Shared.Lib.UI.Support.Title).
namespace MelsaRa.Shared.Lib.UI.Support;

public static class Title
{
    public static string GetApplicationTitle(string name, bool isAdmin)
    {
        return isAdmin ? name + " " + Properties.Resources.Title_Administrator : name;
    }
}
