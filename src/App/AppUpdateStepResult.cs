namespace GaldaVio.App;

/// <summary>How a download or an apply step of an update ended, with the note shown to the user.</summary>
internal sealed record AppUpdateStepResult(bool Succeeded, string Message);
