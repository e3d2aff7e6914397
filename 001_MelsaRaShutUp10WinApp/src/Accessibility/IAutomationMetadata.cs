/*
 * Declares read-only strings for an automation ID, accessible name, help text and status.
 */
namespace MelsaRa.ShutUp10.WinApp.Accessibility
{
    public interface IAutomationMetadata
    {
        string AutomationId { get; }
        string AccessibleName { get; }
        string AccessibleHelpText { get; } 
        string AccessibleStatus { get; } 
    }
}
