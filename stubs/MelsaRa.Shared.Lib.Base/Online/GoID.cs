// Stand-in for the maker's shared library MelsaRa.Shared.Lib.Base.Online.GoID: opens the maker's web pages (home
// page, updates, help topics) through numbered links. The maker's link service can't be had, so the links are
// formed on the reserved domain go.invalid, which never resolves.
namespace MelsaRa.Shared.Lib.Base.Online;

public static class GoID
{
    private const string BaseUri = "https://go.invalid/";

    public enum Page
    {
        Homepage,
        ProgramUpdates,
        CheckNewVersion_WinApp,
    }

    public static void Open(Page page) => Browser.OpenURI(BaseUri + "?page=" + page);

    public static void OpenGoID(int goId) => Browser.OpenURI(BaseUri + "?id=" + goId);

    public static void OpenHelpID(int helpId, string? topic) =>
        Browser.OpenURI(BaseUri + "?help=" + helpId + (string.IsNullOrEmpty(topic) ? string.Empty : "&topic=" + Uri.EscapeDataString(topic)));
}
