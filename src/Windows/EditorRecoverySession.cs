using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using GaldaVio.Core;
using GaldaVio.Diagnostics;

namespace GaldaVio.Windows;

/// <summary>
/// A durable editor session: a manifest plus one complete project snapshot that is replaced on each save.
/// Files are removed by Discard or DeleteFiles, and bounded age/size pruning keeps the folder finite.
/// </summary>
internal sealed class EditorRecoverySession : IDisposable
{
	private readonly AppPaths _paths;
	private readonly object _sync = new();
	private readonly CancellationTokenSource _lifetime = new();
	private PendingSave? _next;
	private bool _running;
	private bool _discarded;
	private bool _wroteOnce;
	private bool _budgetReported;
	private Task _worker = Task.CompletedTask;

	private EditorRecoverySession(AppPaths paths, Guid sessionId, EditorRecoveryKind kind, bool hasFiles)
	{
		_paths = paths;
		SessionId = sessionId;
		Kind = kind;
		HasFiles = hasFiles;
		// Adopted sessions already have files on disk, so the first write is not journaled as a
		// new autosave start.
		_wroteOnce = hasFiles;
	}

	public Guid SessionId { get; }

	public EditorRecoveryKind Kind { get; }

	public string ProjectPath => EditorRecovery.ProjectPathFor(_paths, SessionId, Kind);

	private string ManifestPath => EditorRecovery.ManifestPathFor(_paths, SessionId);

	public bool HasFiles { get; private set; }

	public static EditorRecoverySession Create(EditorRecoveryKind kind) => new(new AppPaths(), Guid.NewGuid(), kind, false);

	public static EditorRecoverySession Adopt(EditorRecoveryEntry entry)
	{
		ArgumentNullException.ThrowIfNull(entry);
		EditorRecovery.Journal("leftover-restored", entry.Manifest.Kind, entry.ProjectBytes, null);
		return new EditorRecoverySession(new AppPaths(), entry.Manifest.SessionId, entry.Manifest.Kind, true);
	}

	/// <summary>Queues a serialized snapshot. Only the newest request is retained while one write finishes.</summary>
	public void QueueSave(Func<string, CancellationToken, Task> writeProject, string displayName, string originalProjectPath)
	{
		ArgumentNullException.ThrowIfNull(writeProject);
		lock (_sync)
		{
			if (_discarded)
			{
				return;
			}

			// Overwrites any earlier queued snapshot; only the newest request survives while a
			// write is in flight.
			_next = new PendingSave(writeProject, displayName, originalProjectPath);
			HasFiles = true;
			if (_running)
			{
				return;
			}

			// The check-and-set runs under the lock, so at most one worker loop writes this
			// session's files at a time.
			_running = true;
			_worker = Task.Run(RunAsync);
		}
	}

	/// <summary>
	/// Removes this session's files while the editor stays open because its project became clean or saved elsewhere.
	/// Any queued snapshot is dropped and an in-flight write is awaited first; the same session can queue again.
	/// </summary>
	public void DeleteFiles()
	{
		Task worker;
		lock (_sync)
		{
			_next = null;
			HasFiles = false;
			worker = _worker;
		}

		// Deletion waits for the current worker so a write in progress cannot recreate the files
		// after they are removed.
		_ = Task.Run(async () =>
		{
			try
			{
				await worker.ConfigureAwait(false);
			}
			catch (Exception)
			{
			}

			lock (_sync)
			{
				// A save queued after DeleteFiles wins; its worker now owns the files, so they are
				// left in place.
				if (_running || _next is not null)
				{
					return;
				}

				DeleteFilesNow();
			}
		});
	}

	public void Dispose() => Discard();

	/// <summary>
	/// Marks the session discarded immediately, then removes both files after any in-flight write has stopped.
	/// Dispose is idempotent and does not wait; failures leave files for normal pruning.
	/// </summary>
	public void Discard()
	{
		Task worker;
		lock (_sync)
		{
			if (_discarded)
			{
				return;
			}

			_discarded = true;
			_next = null;
			HasFiles = false;
			worker = _worker;
		}

		// Cancels the running write; the worker swallows OperationCanceledException and exits on
		// the discarded flag.
		_lifetime.Cancel();
		_ = Task.Run(async () =>
		{
			try
			{
				await worker.ConfigureAwait(false);
			}
			catch (Exception)
			{
				// Deletion below is best-effort.
			}

			bool hadFiles = DeleteFilesNow();
			if (hadFiles)
			{
				EditorRecovery.Journal("autosave-cleared", Kind, 0, "editor-closed");
			}
			// Disposed only after the worker has finished, since the worker reads the token until
			// then.
			_lifetime.Dispose();
		});
	}

	private bool DeleteFilesNow()
	{
		bool hadFiles = File.Exists(ProjectPath) || File.Exists(ManifestPath);
		EditorRecovery.TryDelete(ProjectPath);
		EditorRecovery.TryDelete(ManifestPath);
		return hadFiles;
	}

	private async Task RunAsync()
	{
		while (true)
		{
			PendingSave save;
			lock (_sync)
			{
				// Clearing _running under the same lock as the check lets the next QueueSave start
				// a fresh worker instead of losing its request.
				if (_next is null || _discarded)
				{
					_running = false;
					break;
				}

				save = _next;
				_next = null;
			}

			try
			{
				await WriteAsync(save, _lifetime.Token).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				UiWorkJournal.Report("editor-autosave", ex);
				EditorRecovery.Journal("autosave-failed", Kind, 0, ex.GetType().Name);
			}
		}
	}

	private async Task WriteAsync(PendingSave save, CancellationToken cancellation)
	{
		// The budget excludes this session's own files, because they are about to be replaced.
		long otherBytes = EditorRecovery.TotalBytesExcluding(_paths, SessionId);
		if (otherBytes >= EditorRecovery.MaximumTotalBytes)
		{
			// Budget problems are journaled once per session, not on every save.
			if (!_budgetReported)
			{
				EditorRecovery.Journal("autosave-skipped-budget", Kind, otherBytes, null);
			}

			_budgetReported = true;
			return;
		}

		long started = Stopwatch.GetTimestamp();
		// The manifest is written before the snapshot, so a crash mid-write leaves a manifest
		// whose project is missing or empty, which the launch scan removes as invalid.
		EditorRecovery.WriteManifest(ManifestPath, new EditorRecoveryManifest(
			EditorRecovery.ManifestVersion,
			Kind,
			SessionId,
			Environment.ProcessId,
			DateTimeOffset.UtcNow,
			save.DisplayName,
			save.OriginalProjectPath));
		cancellation.ThrowIfCancellationRequested();
		await save.WriteProject(ProjectPath, cancellation).ConfigureAwait(false);
		long bytes = EditorRecovery.FileLength(ProjectPath);
		// Example: 900 MB of other sessions plus a 200 MB snapshot exceeds the 1 GiB budget, so
		// both files are deleted.
		if (otherBytes + bytes > EditorRecovery.MaximumTotalBytes)
		{
			DeleteFilesNow();
			if (!_budgetReported)
			{
				EditorRecovery.Journal("autosave-dropped-budget", Kind, bytes, null);
			}

			_budgetReported = true;
			return;
		}
		if (!_wroteOnce)
		{
			_wroteOnce = true;
			long milliseconds = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
			EditorRecovery.Journal("autosave-started", Kind, bytes, milliseconds.ToString(CultureInfo.InvariantCulture) + "ms");
		}
	}

	private sealed record PendingSave(
		Func<string, CancellationToken, Task> WriteProject,
		string DisplayName,
		string OriginalProjectPath);
}
