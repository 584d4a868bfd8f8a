/*
 * Keeps a recovery folder of per-session manifest JSON files and project snapshots, each named
 * from a fixed prefix plus the session GUID. At launch, FindLeftovers removes stale partial temp
 * files and validates each manifest. It skips sessions owned by the running process, deletes
 * expired or empty ones, and deletes project files with no manifest. It then returns the survivors
 * newest first. WriteManifest writes through a uniquely named partial file and then moves it into
 * place, and TotalBytesExcluding sums every other session's files for a size budget.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using GaldaVio.Core;
using GaldaVio.Diagnostics;

namespace GaldaVio.Windows;

/// <summary>Small metadata document written before each project snapshot. It contains no project bytes.</summary>
internal sealed record EditorRecoveryManifest(
	int Version,
	EditorRecoveryKind Kind,
	Guid SessionId,
	int ProcessId,
	DateTimeOffset SavedUtc,
	string DisplayName,
	string? OriginalProjectPath);

/// <summary>One validated leftover session discovered at editor launch.</summary>
internal sealed record EditorRecoveryEntry(
	EditorRecoveryManifest Manifest,
	string ManifestPath,
	string ProjectPath,
	long ProjectBytes);

/// <summary>Static file conventions and janitor operations for crash-leftover editor recovery.</summary>
internal static class EditorRecovery
{
	internal const int ManifestVersion = 1;
	internal const string FilePrefix = "editor-";
	/// <summary>
	/// 1,073,741,824 bytes is 1 GiB, the combined budget for recovery files.
	/// </summary>
	internal const long MaximumTotalBytes = 1_073_741_824;
	/// <summary>
	/// Manifests over 64 KiB are rejected by TryReadManifest before their contents are read.
	/// </summary>
	private const long MaximumManifestBytes = 64 * 1024;
	private static readonly TimeSpan Retention = TimeSpan.FromDays(14);
	/// <summary>
	/// Partial files younger than an hour are left alone because a write may still be producing
	/// them.
	/// </summary>
	private static readonly TimeSpan PartialAge = TimeSpan.FromHours(1);
	private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

	public static string ProjectExtension(EditorRecoveryKind kind) => kind == EditorRecoveryKind.Recording ? ".galdavio-video" : ".galdavio";

	/// <summary>
	/// The "N" format gives 32 hex digits with no hyphens; TryReadManifest requires exactly this
	/// name.
	/// </summary>
	public static string ManifestPathFor(AppPaths paths, Guid sessionId) => Path.Combine(paths.RecoveryDirectory, FilePrefix + sessionId.ToString("N") + ".json");

	public static string ProjectPathFor(AppPaths paths, Guid sessionId, EditorRecoveryKind kind) => Path.Combine(paths.RecoveryDirectory, FilePrefix + sessionId.ToString("N") + ProjectExtension(kind));

	/// <summary>
	/// Returns validated leftovers newest first and removes malformed, expired, orphaned, and abandoned partial files.
	/// A manifest whose PID matches the current process is still alive and is never claimed as a crash leftover.
	/// </summary>
	public static IReadOnlyList<EditorRecoveryEntry> FindLeftovers(AppPaths paths)
	{
		ArgumentNullException.ThrowIfNull(paths);
		var entries = new List<EditorRecoveryEntry>();
		if (!Directory.Exists(paths.RecoveryDirectory))
		{
			return entries;
		}

		// Unreadable manifests and orphan projects are deleted only if last written before this
		// cutoff, so files this process may be writing right now survive.
		DateTimeOffset processStart = GetProcessStartUtc();
		DateTimeOffset now = DateTimeOffset.UtcNow;
		try
		{
			foreach (string partial in Directory.EnumerateFiles(paths.RecoveryDirectory, FilePrefix + "*.partial-*"))
			{
				if (File.GetLastWriteTimeUtc(partial) < now.UtcDateTime - PartialAge)
				{
					TryDelete(partial);
				}
			}

			var manifestedProjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (string manifestPath in Directory.EnumerateFiles(paths.RecoveryDirectory, FilePrefix + "*.json"))
			{
				if (!TryReadManifest(manifestPath, out EditorRecoveryManifest? manifest))
				{
					// A corrupt manifest newer than process start may be mid-write by this
					// process, so it is kept.
					if (File.GetLastWriteTimeUtc(manifestPath) < processStart.UtcDateTime)
					{
						TryDelete(manifestPath);
					}
					continue;
				}

				string projectPath = ProjectPathFor(paths, manifest!.SessionId, manifest.Kind);
				// The path is recorded before any skip, so the orphan sweep below never deletes a
				// project belonging to a live or listed session.
				manifestedProjects.Add(projectPath);
				// Both tests are required: a manifest with a reused PID but saved before this
				// process started is still a crash leftover.
				if (manifest.ProcessId == Environment.ProcessId && manifest.SavedUtc >= processStart)
				{
					continue;
				}

				long bytes = FileLength(projectPath);
				// Zero bytes covers both a missing and an empty project. For example, a snapshot
				// saved 15 days ago exceeds the 14-day retention and is removed.
				if (bytes <= 0 || now - manifest.SavedUtc > Retention)
				{
					TryDelete(projectPath);
					TryDelete(manifestPath);
					Journal(bytes <= 0 ? "leftover-invalid-removed" : "leftover-expired-removed", manifest.Kind, bytes, null);
				}
				else
				{
					entries.Add(new EditorRecoveryEntry(manifest, manifestPath, projectPath, bytes));
				}
			}

			// The pattern matches both project extensions and also partial temp names, which is
			// why partial files are skipped next.
			foreach (string orphan in Directory.EnumerateFiles(paths.RecoveryDirectory, FilePrefix + "*.galdavio*"))
			{
				if (orphan.Contains(".partial-", StringComparison.OrdinalIgnoreCase) || manifestedProjects.Contains(orphan))
				{
					continue;
				}
				if (File.GetLastWriteTimeUtc(orphan) < processStart.UtcDateTime)
				{
					TryDelete(orphan);
				}
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// A failure ends the scan early, but entries gathered so far are still sorted and
			// returned.
			Journal("leftover-scan-failed", EditorRecoveryKind.Screenshot, 0, ex.GetType().Name);
		}

		// Comparing second to first sorts by SavedUtc descending.
		entries.Sort((first, second) => second.Manifest.SavedUtc.CompareTo(first.Manifest.SavedUtc));
		if (entries.Count > 0)
		{
			Journal("leftovers-found", entries[0].Manifest.Kind, entries.Sum(entry => entry.ProjectBytes), entries.Count.ToString(CultureInfo.InvariantCulture));
		}

		return entries;
	}

	public static void Discard(EditorRecoveryEntry entry)
	{
		ArgumentNullException.ThrowIfNull(entry);
		TryDelete(entry.ProjectPath);
		TryDelete(entry.ManifestPath);
		Journal("leftover-discarded", entry.Manifest.Kind, entry.ProjectBytes, null);
	}

	public static long TotalBytesExcluding(AppPaths paths, Guid excludeSession)
	{
		if (!Directory.Exists(paths.RecoveryDirectory))
		{
			return 0;
		}

		// Matching by prefix excludes this session's manifest, its project and any of its partial
		// temp files.
		string own = FilePrefix + excludeSession.ToString("N");
		long total = 0;
		try
		{
			foreach (FileInfo file in new DirectoryInfo(paths.RecoveryDirectory).EnumerateFiles(FilePrefix + "*"))
			{
				if (!file.Name.StartsWith(own, StringComparison.OrdinalIgnoreCase))
				{
					total += file.Length;
				}
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
		}

		// After an I/O failure the partial sum counted so far is returned.
		return total;
	}

	public static void WriteManifest(string manifestPath, EditorRecoveryManifest manifest)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(manifestPath)!);
		// A random suffix plus FileMode.CreateNew keeps concurrent writers from sharing a temp
		// file.
		string temporary = manifestPath + ".partial-" + Guid.NewGuid().ToString("N");
		try
		{
			byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
			using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096))
			{
				stream.Write(bytes);
				// Flushing to disk before the move means the renamed manifest is never
				// half-written.
				stream.Flush(true);
			}
			File.Move(temporary, manifestPath, overwrite: true);
		}
		finally
		{
			// After a successful move the temp path no longer exists, so this only cleans up after
			// a failure.
			TryDelete(temporary);
		}
	}

	public static void Journal(string action, EditorRecoveryKind kind, long bytes, string? detailCode)
	{
		// Journal writes run on the thread pool so callers never wait on diagnostics I/O, and
		// their failures are ignored.
		_ = ThreadPool.QueueUserWorkItem(_ =>
		{
			try
			{
				using var journal = new DiagnosticsJournal(new AppPaths());
				journal.RecordEditorRecovery(action, kind.ToString(), bytes, detailCode);
			}
			catch (Exception)
			{
			}
		});
	}

	internal static bool TryDelete(string path)
	{
		try
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
			// True is also returned when the file was already absent.
			return true;
		}
		catch (IOException)
		{
			return false;
		}
		catch (UnauthorizedAccessException)
		{
			return false;
		}
	}

	internal static long FileLength(string path)
	{
		try
		{
			// Returning 0 for a missing file lets callers treat missing and empty files alike.
			return File.Exists(path) ? new FileInfo(path).Length : 0;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return 0;
		}
	}

	private static bool TryReadManifest(string path, out EditorRecoveryManifest? manifest)
	{
		manifest = null;
		try
		{
			var file = new FileInfo(path);
			if (file.Length <= 0 || file.Length > MaximumManifestBytes)
			{
				return false;
			}

			EditorRecoveryManifest? decoded = JsonSerializer.Deserialize<EditorRecoveryManifest>(File.ReadAllBytes(path), JsonOptions);
			// The file name must match the decoded SessionId, so a manifest cannot name another
			// session's project path.
			if (decoded is null || decoded.Version != ManifestVersion || decoded.SessionId == Guid.Empty || !Enum.IsDefined(decoded.Kind) || !string.Equals(Path.GetFileName(path), FilePrefix + decoded.SessionId.ToString("N") + ".json", StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			// A blank name becomes "Untitled"; any other name is trimmed.
			manifest = decoded with { DisplayName = string.IsNullOrWhiteSpace(decoded.DisplayName) ? "Untitled" : decoded.DisplayName.Trim() };
			return true;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			return false;
		}
	}

	private static DateTimeOffset GetProcessStartUtc()
	{
		try
		{
			using Process process = Process.GetCurrentProcess();
			return new DateTimeOffset(process.StartTime.ToUniversalTime());
		}
		catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
		{
			// With the current time as fallback, every existing file counts as predating process
			// start.
			return DateTimeOffset.UtcNow;
		}
	}

	/// <summary>
	/// Enums are written as their names rather than numbers.
	/// </summary>
	private static JsonSerializerOptions CreateJsonOptions() => new()
	{
		WriteIndented = false,
		Converters = { new JsonStringEnumConverter() }
	};
}
