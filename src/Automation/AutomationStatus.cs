/*
 * Four status values in a record, compared by value; nothing here checks them.
 */
namespace GaldaVio.Automation;

internal sealed record AutomationStatus(
    string Version,
    string AutomationMode,
    string DefaultOutputFolder,
    bool SessionApproved);
