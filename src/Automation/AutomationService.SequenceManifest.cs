/*
 * Resumes a saved automation sequence from its manifest. It reads the manifest, refuses while the
 * same run is still live, picks the step indices left to do, and hands them to StartRunAsync. The
 * records below hold the run and each step's outcome, and the counts are derived from step status
 * strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using GaldaVio.Core;

namespace GaldaVio.Automation;

internal sealed record AutomationSequenceStep(int Index, string Name, string Status, string Path, string ProjectPath, string? Error, IReadOnlyList<AutomationAnnotationResult> Annotations, int Redactions, JsonElement Request, string Kind = "screenshot", string? Code = null, int Attempts = 0, long? DurationMs = null, DateTimeOffset? At = null);

internal sealed record AutomationSequenceManifest(string RunId, string? Client, DateTimeOffset Started, DateTimeOffset? Finished, string Folder, string? BrandKit, IReadOnlyList<AutomationSequenceStep> Steps, string Status = "finished", string? Note = null, int Retries = 0, bool StopOnError = false)
{
    /// <summary>
    /// Counts are recomputed from the step statuses on every read rather than stored.
    /// </summary>
    public int Succeeded => Steps.Count(step => step.Status == "ok");
    public int Failed => Steps.Count(step => step.Status == "failed");
    public int Pending => Steps.Count(step => step.Status is "pending" or "running");
}

internal sealed partial class AutomationService : IDisposable
{
    public async Task<AutomationResponse> ResumeSequenceAsync(AutomationRequest request, CancellationToken cancellation)
    {
        var parameters = request.Params ?? default;
        var (manifest, file, problem) = await ReadManifestAsync(ReadString(parameters, "manifest"), cancellation).ConfigureAwait(false);
        // When no manifest comes back, the third tuple value carries the reason that is reported.
        if (manifest is null) return AutomationResponse.Failure(request.Id, "bad-manifest", problem!);
        if (LiveJob(manifest.RunId) is not null) return AutomationResponse.Failure(request.Id, "busy", "That run is still going; ask sequence_status, or cancel_sequence first.");

        // With StopOnError, only the first step that is not ok qualifies, since later steps have a
        // non-ok step before them. Otherwise every step that is neither ok nor failed qualifies.
        // For statuses [ok, failed, pending], this gives [1] with StopOnError and [2] without.
        var remaining = Enumerable.Range(0, manifest.Steps.Count).Where(index => manifest.Steps[index].Status != "ok" && (manifest.StopOnError ? manifest.Steps.Take(index).All(step => step.Status == "ok") : manifest.Steps[index].Status != "failed")).ToArray();
        if (remaining.Length == 0)
        {
            return AutomationResponse.Success(request.Id, Summary(manifest with { Status = "finished", Note = "Every step is done and its file is there; nothing to resume." }, file, null));
        }

        // A requested retry count is clamped, so 9 becomes 5 and -1 becomes 0. Without one, the
        // manifest's own value is kept.
        manifest = manifest with { Status = "running", Note = null, Finished = null, Retries = ReadInt(parameters, "retries") is int retries ? Math.Clamp(retries, 0, 5) : manifest.Retries, StopOnError = ReadBool(parameters, "stopOnError") ?? manifest.StopOnError };
        return await StartRunAsync(request, manifest, remaining, cancellation).ConfigureAwait(false);
    }
}
