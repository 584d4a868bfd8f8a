namespace GaldaVio.Automation;

/// <summary>
/// A saved walkthrough (.galdavio-script): the steps compiled from a rehearsal, the window and
/// process they were rehearsed in, the pace they replay at, and what the window showed when the
/// rehearsal began (its text lines and a picture of it), so a run can check it starts from the
/// same place.
/// </summary>
internal sealed record WalkthroughScript(
    string Name,
    string ProcessName,
    string WindowTitle,
    IReadOnlyList<WalkthroughStep> Steps,
    double Speed = 1,
    DateTimeOffset Created = default,
    IReadOnlyList<string>? StartLines = null,
    string? StartImage = null);
