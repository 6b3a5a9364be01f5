/*
 * Synchronizes a pair of folders, either as a one-way mirror or as a two-way merge by write time.
 * The one-way path walks the source depth first with its own stack and lists each source folder
 * and its destination counterpart once. It copies changed files through a flushed temporary that
 * is rechecked and then moved over the target, and purges extras only after two full scans agree.
 * The two-way path indexes both trees into case-insensitive maps of relative path to Entry, then
 * pushes the newer copy of each file and reports near-ties whose content differs. Reads, folder
 * creation, copies and deletions run inside Attempt, which retries network failures, asks the
 * caller through Decide and writes into the one SyncResult that both paths return; the loops check
 * its FolderBecameUnavailable, OutOfSpace and StoppedOnProblem flags after each operation.
 */
using System.Buffers;
using System.IO;
using System.IO.Enumeration;
using System.IO.Hashing;
using OneMoreSync.Core.Interop;

namespace OneMoreSync.Core.Sync;

/// <summary>Copies and mirrors one sync configuration without using a shell process.</summary>
public static class SyncFileEngine
{
    /// <summary>
    /// Window in which two write times count as equal. ShouldCopy copies only when the source is
    /// more than this much newer or the sizes differ. SyncBidirectional treats pairs within it as a
    /// tie instead of picking a newer side. Example: 10:00:00 against 10:00:02 is a tie, while
    /// 10:00:00 against 10:00:03 is not.
    /// </summary>
    public static readonly TimeSpan TimestampTolerance = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Default cancellation callback, so every method can call isCancelled() without a null check;
    /// one shared delegate serves all calls.
    /// </summary>
    private static readonly Func<bool> Never = static () => false;

    /// <summary>
    /// Thrown by CopyReplacingItem when a directory occupies the file's destination path.
    /// DescribeFailure checks for this type before reading any HResult and gives it its own
    /// sentence.
    /// </summary>
    public sealed class ReplaceException : IOException
    {
        public ReplaceException()
            : base("A folder is in the way of a file with the same name.")
        {
        }
    }

    /// <summary>
    /// One directory item as captured from a single listing or a metadata read. SameSnapshot
    /// compares the attributes, length and write time of two of these to tell whether an item
    /// changed between scan and action; Name plays no part in that comparison.
    /// </summary>
    internal readonly record struct Entry(
        string Name,
        FileAttributes Attributes,
        DateTime LastWriteUtc,
        long Length)
    {
        /// <summary>
        /// Goes by the attribute bit alone, so a directory link also reports true here; callers
        /// test IsLinked separately before acting on an entry.
        /// </summary>
        public bool IsDirectory => (Attributes & FileAttributes.Directory) != 0;
    }

    /// <summary>
    /// Nothing is filtered by attribute here: hidden and system items come back and ShouldSkip
    /// decides. Inaccessible items raise exceptions instead of being dropped, so failures reach
    /// Attempt or Walk, and recursion is done by the callers' own stacks.
    /// </summary>
    private static readonly EnumerationOptions ListOptions = new()
    {
        AttributesToSkip = 0,
        IgnoreInaccessible = false,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false
    };

    // Three network attempts. Deliberately package-internal: tests may shorten them, nobody else may.
    internal static int NetworkRetries = 2;
    /// <summary>
    /// Attempt waits this delay multiplied by the attempt number, so with these values the pauses
    /// are 3 s and then 6 s, about 9 s in all before the share is marked lost.
    /// </summary>
    internal static TimeSpan NetworkRetryDelay = TimeSpan.FromSeconds(3);

    /// <summary>
    /// 50 × 1024 × 1024 = 52,428,800 bytes, the threshold IsVolumeNearlyFull compares free space
    /// against.
    /// </summary>
    private const long MinimumFreeBytes = 50L * 1024 * 1024;

    /// <summary>
    /// Returns a SyncResult whose counters and flags describe the run; on cancellation or a
    /// run-ending flag it returns early with the partial counts reached so far.
    /// </summary>
    public static SyncResult SyncOneWay(
        string source,
        string destination,
        SyncOptions options,
        Func<bool>? isCancelled = null,
        ISyncProgress? progress = null)
    {
        // Filling in no-op defaults here lets everything below call isCancelled and progress
        // without null checks.
        isCancelled ??= Never;
        progress ??= NoProgress.Instance;
        // Roots are normalized once, so the prefix checks in RequireDirectoryPath and the
        // Path.Combine results line up; "D:\Data\" becomes "D:\Data".
        source = NormalizeRoot(source);
        destination = NormalizeRoot(destination);
        var ignored = NormalizedIgnoredFolders(options.IgnoredFolderPaths);
        var result = new SyncResult();

        // A missing source is reported as unavailable rather than treated as empty, so nothing is
        // copied and no purge can follow.
        if (!Directory.Exists(source))
        {
            result.FolderBecameUnavailable = true;
            return result;
        }

        try
        {
            Directory.CreateDirectory(destination);
        }
        catch (Exception ex) when (IsFileFailure(ex))
        {
            // Most likely the share dropped; report the folder as unavailable.
            result.FolderBecameUnavailable = true;
            return result;
        }

        progress.Report("Enumerating files…", force: true);
        // Stack of relative directory paths, starting with "" for the root. Popping the latest
        // push makes the walk depth first, and a subfolder is pushed only after its destination
        // directory is known to exist or was created.
        var pending = new Stack<string>();
        pending.Push("");

        while (pending.Count > 0)
        {
            if (isCancelled())
            {
                return result;
            }

            var relativeDirectory = pending.Pop();
            var sourceDirectory = relativeDirectory.Length == 0 ? source : Path.Combine(source, relativeDirectory);
            var destinationDirectory = relativeDirectory.Length == 0 ? destination : Path.Combine(destination, relativeDirectory);
            var entries = new List<Entry>();
            // The isFatal callback below ends the run only when the source root itself is gone.
            // Any other read failure goes to Decide, and when skipped, this folder's subtree is
            // left out while its siblings continue.
            var sourceRead = Attempt(result, options, sourceDirectory, "Read folder", isCancelled, () =>
            {
                RequireDirectoryPath(source, sourceDirectory);
                entries = List(sourceDirectory);
            }, error =>
            {
                // If the folder itself is gone, say so once and stop. Otherwise each
                // remaining file would get its own "Retry" dialog for the same dead folder.
                if (Directory.Exists(source))
                {
                    return false;
                }
                result.FolderBecameUnavailable = true;
                return true;
            });
            // StoppedOnProblem is checked too, because Decide sets it when the caller answers Stop
            // for this folder.
            if (result.FolderBecameUnavailable || result.StoppedOnProblem)
            {
                return result;
            }

            if (!sourceRead)
            {
                continue;
            }

            // Read only after destinationRead is true, which means the lambda below ran to the end
            // and assigned it.
            Dictionary<string, Entry> existing = null!;
            var destinationRead = Attempt(result, options, destinationDirectory, "Read folder", isCancelled, () =>
            {
                RequireDirectoryPath(destination, destinationDirectory);
                List<Entry> current;
                try
                {
                    current = List(destinationDirectory);
                }
                catch (DirectoryNotFoundException) when (relativeDirectory.Length > 0)
                {
                    // This subtree is copied before its siblings are visited.
                    // Creating it here would let a failure elsewhere leave it behind.
                    current = [];
                }
                // Case-insensitive like List's duplicate check, so "Report.TXT" in the source
                // finds "report.txt" at the destination and is compared with it instead of being
                // copied beside it.
                existing = new Dictionary<string, Entry>(current.Count, StringComparer.OrdinalIgnoreCase);
                foreach (var item in current)
                {
                    existing[item.Name] = item;
                    // Cleanup needs all of these: a plain file, not a link, a name of the exact
                    // generated shape, and a write time more than a day old. Younger temporaries
                    // are left in place, and ShouldSkip keeps them out of the copy.
                    if (!item.IsDirectory && !IsLinked(item) && IsGeneratedTemporaryItem(item.Name) &&
                        DateTime.UtcNow - item.LastWriteUtc > TimeSpan.FromDays(1))
                    {
                        // Clean crashed-copy leftovers only. A visible user file must
                        // survive one-way mirroring even with "include hidden off".
                        TryDelete(Path.Combine(destinationDirectory, item.Name));
                    }
                }
            }, isFatal: error => EndsOneWaySync(result, source, destination, error));
            // A network loss or a full destination end the whole sync, not just this folder.
            if (result.FolderBecameUnavailable || result.OutOfSpace || result.StoppedOnProblem)
            {
                return result;
            }
            if (!destinationRead)
            {
                continue;
            }

            foreach (var entry in entries)
            {
                if (isCancelled())
                {
                    return result;
                }

                // Relative paths use a backslash here; ShouldIgnorePath turns them into forward
                // slashes before matching, so "Photos\2020" matches an ignored "Photos".
                var relative = relativeDirectory.Length == 0 ? entry.Name : relativeDirectory + "\\" + entry.Name;
                var sourcePath = Path.Combine(sourceDirectory, entry.Name);
                if (ShouldSkip(entry, relative, options.IncludeHiddenFiles, ignored))
                {
                    continue;
                }
                progress.Report(relative);

                var destinationPath = Path.Combine(destinationDirectory, entry.Name);
                // The entry at the destination may be absent, a file, a directory or a link. The
                // branches below check for a link first, then for a file–folder clash, so a type
                // clash goes to Decide instead of being overwritten.
                Entry? there = existing.TryGetValue(entry.Name, out var found) ? found : null;

                // Anything already at the destination that is a link isn't ours to
                // rewrite or delete.
                if (there is { } destinationEntry && IsLinked(destinationEntry))
                {
                    Decide(
                        result,
                        options,
                        destinationPath,
                        "Copy",
                        "A link in the destination was left untouched.");
                }
                else if (entry.IsDirectory)
                {
                    // An existing destination directory needs no creation; its subtree is visited
                    // later from the stack.
                    if (there is { } existingDirectory && existingDirectory.IsDirectory)
                    {
                        pending.Push(relative);
                    }
                    else if (there is not null)
                    {
                        Decide(
                            result,
                            options,
                            destinationPath,
                            "Create folder",
                            "A file with the same name is in the way of this folder.");
                    }
                    else if (Attempt(
                        result,
                        options,
                        destinationPath,
                        "Create folder",
                        isCancelled,
                        () =>
                        {
                            // RequireDirectoryPath throws if any folder between the destination
                            // root and this parent has become a link since the listing, so
                            // CreateDirectory is not run through one.
                            RequireDirectoryPath(destination, destinationDirectory);
                            // When cancelled, the step returns without creating anything. Attempt
                            // still returns true and the folder is pushed, but the next pass of
                            // the outer loop sees the cancellation and returns before using it.
                            if (!isCancelled())
                            {
                                Directory.CreateDirectory(destinationPath);
                            }
                        },
                        isFatal: error =>
                        {
                            // Same checks as EndsOneWaySync: a full volume or a missing root ends
                            // the run, and anything else falls through to network retries and
                            // Decide.
                            if (IsOutOfSpace(error))
                            {
                                result.OutOfSpace = true;
                                result.FullVolumeName = VolumeName(destination);
                                return true;
                            }
                            if (!Directory.Exists(source) || !Directory.Exists(destination))
                            {
                                result.FolderBecameUnavailable = true;
                                return true;
                            }
                            return false;
                        }))
                    {
                        pending.Push(relative);
                    }
                }
                else
                {
                    // A directory with the file's name blocks it; the clash is reported without
                    // trying the copy.
                    if (there is { IsDirectory: true })
                    {
                        Decide(
                            result,
                            options,
                            destinationPath,
                            "Copy",
                            "A folder with the same name is in the way of this file.");
                    }
                    else if (ShouldCopy(sourcePath, entry, destinationPath, there, options.UseCrcVerification, isCancelled) &&
                        Attempt(
                            result,
                            options,
                            sourcePath,
                            "Copy",
                            isCancelled,
                            () =>
                            {
                                // BeforeCopy runs inside the attempted step, so it is invoked
                                // again on each retry of the same file. An exception from it that
                                // IsFileFailure accepts is handled like a copy failure.
                                options.BeforeCopy?.Invoke(sourcePath);
                                // The listed source entry and the destination entry, or null, are
                                // passed so CopyChecked can refuse when either side changed since
                                // these listings.
                                CopyChecked(source, sourcePath, entry, destination, destinationPath, there, isCancelled);
                            },
                            isFatal: error =>
                            {
                                if (IsOutOfSpace(error))
                                {
                                    // Nothing can land anywhere now; going on would just
                                    // list every remaining file as a failure too.
                                    result.OutOfSpace = true;
                                    result.FullVolumeName = VolumeName(destination);
                                    return true;
                                }
                                if (!Directory.Exists(source) || !Directory.Exists(destination))
                                {
                                    result.FolderBecameUnavailable = true;
                                    return true;
                                }
                                return false;
                            }))
                    {
                        // Counted only when Attempt returns true, which here means the move onto
                        // the destination name finished.
                        result.Copied++;
                    }
                }

                // Decide or an isFatal callback may have set one of these flags during this entry,
                // so they are rechecked before the next entry.
                if (result.FolderBecameUnavailable || result.OutOfSpace || result.StoppedOnProblem)
                {
                    return result;
                }
            }
        }

        // If either side vanished after its files were enumerated, do not purge
        // or report everything as up-to-date.
        if (!Directory.Exists(source) || !Directory.Exists(destination))
        {
            result.FolderBecameUnavailable = true;
        }

        // Purge needs the option enabled, both roots still present and no cancellation.
        if (options.PurgeDestination && !result.FolderBecameUnavailable && !isCancelled())
        {
            // Any counted failure from the copy pass disables the purge and only sets
            // PurgeSkippedForSafety. This includes a skipped problem or a destination link
            // reported through Decide.
            if (result.Failed > 0)
            {
                result.PurgeSkippedForSafety = true;
            }
            else
            {
                // The purge re-scans both trees from scratch instead of reusing the per-folder
                // listings above.
                PurgeExtraDestinationEntries(source, destination, options, ignored, result, isCancelled, progress);
            }
        }

        return result;
    }

    /// <summary>
    /// Shared isFatal callback for destination reads and purge deletions. A full volume sets
    /// OutOfSpace with the destination's volume name, a missing root sets FolderBecameUnavailable,
    /// and both end the run; any other error returns false so Attempt retries or asks the caller.
    /// </summary>
    private static bool EndsOneWaySync(SyncResult result, string source, string destination, Exception error)
    {
        if (IsOutOfSpace(error))
        {
            result.OutOfSpace = true;
            result.FullVolumeName = VolumeName(destination);
            return true;
        }
        if (!Directory.Exists(source) || !Directory.Exists(destination))
        {
            result.FolderBecameUnavailable = true;
            return true;
        }
        return false;
    }

    /// <summary>Deletes destination items that no longer exist in the source, deepest first,
    /// only when both trees were scanned completely and are still the same folders.</summary>
    private static void PurgeExtraDestinationEntries(
        string source,
        string destination,
        SyncOptions options,
        IReadOnlyList<string> ignored,
        SyncResult result,
        Func<bool> isCancelled,
        ISyncProgress progress)
    {
        progress.Report("Scanning source tree…", force: true);
        // FolderIdentity.Of is read for each root before scanning and again after both scans. The
        // purge proceeds only when each pair is non-null and equal, so a root whose identity value
        // changed in between gets no deletions.
        var sourceIdentity = FolderIdentity.Of(source);
        var destinationIdentity = FolderIdentity.Of(destination);
        // Both scans use the same hidden and ignore filters as the copy pass, as well as the link
        // and hidden-system skips. Items excluded there never appear in destinationScan and are
        // never candidates for deletion.
        var sourceScan = ScanEntries(source, options.IncludeHiddenFiles, ignored, filesOnly: false, isCancelled);
        if (isCancelled())
        {
            return;
        }

        progress.Report("Scanning destination tree…", force: true);
        var destinationScan = ScanEntries(destination, options.IncludeHiddenFiles, ignored, filesOnly: false, isCancelled);
        if (isCancelled())
        {
            return;
        }

        // Purge only against complete scans of the same two folders. An empty source
        // next to a non-empty destination is never taken as a reason to wipe it.
        var safe = !sourceScan.HadErrors && !destinationScan.HadErrors &&
            sourceIdentity is not null &&
            sourceIdentity == FolderIdentity.Of(source) &&
            destinationIdentity is not null &&
            destinationIdentity == FolderIdentity.Of(destination) &&
            (sourceScan.Paths.Count != 0 || destinationScan.Paths.Count <= 0);
        // Example: a source scan with 0 paths next to a destination scan with 3 fails the last
        // test; 0 next to 0 passes, with nothing to delete.
        if (!safe)
        {
            result.PurgeSkippedForSafety = true;
            return;
        }

        // Both dictionaries compare keys case-insensitively, so "a.txt" in the source protects
        // "A.TXT" in the destination.
        var extra = destinationScan.Paths.Keys.Where(path => !sourceScan.Paths.ContainsKey(path)).ToList();
        // Deepest first, so a folder's contents go before the folder itself.
        extra.Sort((left, right) => right.Length.CompareTo(left.Length));

        // A child path is longer than its parent, so "A\B\c.txt" (9 characters) is handled before
        // "A\B" (3), and "A\B" before "A".
        foreach (var relative in extra)
        {
            if (isCancelled())
            {
                return;
            }

            progress.Report("Deleting " + relative);
            var from = Path.Combine(source, relative);
            var to = Path.Combine(destination, relative);
            var deleted = Attempt(result, options, to, "Delete", isCancelled, () =>
            {
                // Both parent chains are rechecked for links immediately before each deletion, not
                // just once per scan.
                RequireDirectoryPath(source, Path.GetDirectoryName(from)!);
                RequireDirectoryPath(destination, Path.GetDirectoryName(to)!);
                // An item that reappeared in the source, or is already gone, is left alone.
                if (ReadEntry(from) is not null || ReadEntry(to) is not { } current)
                {
                    return;
                }

                // A link is refused. A file must still match the scanned attributes, size and
                // write time, while a directory need only still be a directory.
                RequireRegularItem(current);
                var scanned = destinationScan.Paths[relative];
                if (current.IsDirectory != scanned.IsDirectory ||
                    (!current.IsDirectory && !SameSnapshot(current, scanned)))
                {
                    throw new IOException("The item changed since it was scanned.");
                }
                if (isCancelled())
                {
                    throw new OperationCanceledException();
                }
                // A directory goes only when empty. If it still holds items the scans did not
                // include, such as an ignored folder, DeleteDirectoryIfEmpty returns false and
                // nothing is counted.
                if (current.IsDirectory ? DeleteDirectoryIfEmpty(to) : DeleteFile(to))
                {
                    result.Deleted++;
                }
            }, isFatal: error => EndsOneWaySync(result, source, destination, error));

            // A failure the caller chose to skip lets the purge move on to the next item; a stop,
            // an unavailable folder or cancellation abandons the rest of the purge.
            if (!deleted && (result.StoppedOnProblem || result.FolderBecameUnavailable || isCancelled()))
            {
                result.PurgeSkippedForSafety = true;
                return;
            }
        }
    }

    /// <summary>Two-way sync: the newer copy replaces the older one. Copies with nearly the same
    /// timestamp but different content are reported as conflicts and both are kept. Nothing is deleted.</summary>
    public static SyncResult SyncBidirectional(
        string folderA,
        string folderB,
        SyncOptions options,
        Func<bool>? isCancelled = null,
        ISyncProgress? progress = null)
    {
        // Same no-op defaults and root normalization as SyncOneWay, so paths combine and compare
        // the same way.
        isCancelled ??= Never;
        progress ??= NoProgress.Instance;
        folderA = NormalizeRoot(folderA);
        folderB = NormalizeRoot(folderB);
        var ignored = NormalizedIgnoredFolders(options.IgnoredFolderPaths);
        var result = new SyncResult();

        // Both folders must exist; a missing one is reported as unavailable before any indexing.
        if (!Directory.Exists(folderA) || !Directory.Exists(folderB))
        {
            result.FolderBecameUnavailable = true;
            return result;
        }

        progress.Report("Preparing bidirectional scan…", force: true);
        // Both sides are fully indexed before anything is written, so every decision compares two
        // complete snapshots. FileDates records folder read failures into result as it goes.
        var filesA = FileDates(folderA, options.IncludeHiddenFiles, ignored, isCancelled, progress, "Indexing A", result);
        if (isCancelled())
        {
            return result;
        }
        var filesB = FileDates(folderB, options.IncludeHiddenFiles, ignored, isCancelled, progress, "Indexing B", result);
        if (isCancelled())
        {
            return result;
        }
        if (result.Failed > 0 || !Directory.Exists(folderA) || !Directory.Exists(folderB))
        {
            // Neither side pushes from a half-scanned snapshot,
            // and disconnected shares usually refuse access rather than look empty.
            result.FolderBecameUnavailable = true;
            return result;
        }

        // Copies one file from one side to the other and counts it only when a copy really
        // happened. It shares result, options and isCancelled with the enclosing method.
        void Push(string fromRoot, string from, Entry sourceEntry, string toRoot, string to, Entry? destinationEntry)
        {
            // Attempt also returns true when the step returns early because the target turned out
            // newer or equal, so this flag, not Attempt's result, decides whether Copied grows.
            var copied = false;
            Attempt(result, options, from, "Copy", isCancelled,
                () =>
                {
                    options.BeforeCopy?.Invoke(from);
                    if (destinationEntry is null)
                    {
                        // Opening the file also follows it through a folder link. Check the
                        // exact parent chain first; timestamps are enough here because there
                        // is no destination copy to protect.
                        RequireDirectoryPath(toRoot, Path.GetDirectoryName(to)!);
                        // Example: a file indexed only on A at 10:00 now also exists on B as a
                        // plain file dated 10:05, so the push is skipped. An older file that
                        // appeared on B instead reaches CopyChecked with a null expected
                        // destination, where the recheck throws and the change goes to Decide.
                        if (ReadEntry(to) is { IsDirectory: false } current &&
                            !IsLinked(current) &&
                            current.LastWriteUtc >= sourceEntry.LastWriteUtc)
                        {
                            return;
                        }
                    }
                    // When the target came from the index, CopyChecked refuses to overwrite it if
                    // it changed since indexing.
                    CopyChecked(fromRoot, from, sourceEntry, toRoot, to, destinationEntry, isCancelled);
                    copied = true;
                },
                isFatal: error =>
                {
                    if (IsOutOfSpace(error))
                    {
                        result.OutOfSpace = true;
                        result.FullVolumeName = VolumeName(toRoot);
                        return true;
                    }
                    // An unreadable item among thousands: skip it, but a folder that no
                    // longer exists would otherwise log one failure per remaining item.
                    if (!Directory.Exists(folderA) || !Directory.Exists(folderB))
                    {
                        result.FolderBecameUnavailable = true;
                        return true;
                    }
                    return false;
                });

            if (copied)
            {
                result.Copied++;
            }
        }

        // First pass, driven by A: a file on both sides is compared, and a file only on A is
        // pushed to B.
        foreach (var (relative, a) in filesA)
        {
            if (isCancelled())
            {
                return result;
            }

            var sourceA = Path.Combine(folderA, relative);
            var sourceB = Path.Combine(folderB, relative);

            if (filesB.TryGetValue(relative, out var b))
            {
                // A positive delta means A is newer. Example: A at 10:00:05 and B at 10:00:04 give
                // 1 s, a tie; A at 10:00:10 and B at 10:00:04 give 6 s, and A is pushed to B.
                var delta = a.LastWriteUtc - b.LastWriteUtc;
                if (delta.Duration() <= TimestampTolerance)
                {
                    // Neither timestamp settles a near-tie, so a genuine difference in
                    // bytes is a conflict to report, never one side to throw away.
                    if (a.Length != b.Length ||
                        (options.UseCrcVerification && !FilesMatchByCrc(sourceA, sourceB, isCancelled)))
                    {
                        // FilesMatchByCrc also returns false for a file it could not read, so an
                        // unreadable pair lands here too. A tie with equal lengths and
                        // verification off is neither copied nor reported.
                        Decide(
                            result,
                            options,
                            relative,
                            "Copy",
                            "Both copies have nearly the same modification time and their contents differ or could not be verified. Both were kept.");
                    }
                }
                else
                {
                    progress.Report(relative);
                    if (options.UseCrcVerification && a.Length == b.Length && FilesMatchByCrc(sourceA, sourceB, isCancelled))
                    {
                        // Same content, keep the existing copies. The newer timestamp
                        // will look "different" on the next run but still match by CRC.
                        continue;
                    }

                    // A CRC mismatch or an unreadable file falls through to the timestamp
                    // decision, and the newer side overwrites the older one.
                    if (delta > TimeSpan.Zero)
                    {
                        Push(folderA, sourceA, a, folderB, sourceB, b);
                    }
                    else
                    {
                        Push(folderB, sourceB, b, folderA, sourceA, a);
                    }
                }
            }
            else
            {
                progress.Report(relative);
                Push(folderA, sourceA, a, folderB, sourceB, null);
            }

            // Cancellation is checked here as well, because Push may have been cancelled partway
            // through a copy.
            if (result.FolderBecameUnavailable || result.OutOfSpace || result.StoppedOnProblem || isCancelled())
            {
                return result;
            }
        }

        // Second pass: files only B has go to A. filesA and filesB were built before the first
        // pass, so files just copied into B are not seen again here.
        foreach (var relative in filesB.Keys)
        {
            if (isCancelled())
            {
                return result;
            }
            if (filesA.ContainsKey(relative))
            {
                continue;
            }

            progress.Report(relative);
            Push(folderB, Path.Combine(folderB, relative), filesB[relative], folderA, Path.Combine(folderA, relative), null);
            if (result.FolderBecameUnavailable || result.OutOfSpace || result.StoppedOnProblem)
            {
                return result;
            }
        }

        return result;
    }

    /// <summary>Retries only a retryable file failure. Cancellation is never retryable.</summary>
    private static bool Attempt(
        SyncResult result,
        SyncOptions options,
        string path,
        string operation,
        Func<bool> isCancelled,
        Action step,
        Func<Exception, bool>? isFatal = null)
    {
        // Counts network pauses across every pass of this loop, including passes started by a
        // Retry answer from the caller.
        var recoveries = 0;
        while (true)
        {
            Exception error;
            try
            {
                // Checked before each try, so a Retry answer given after cancellation runs
                // nothing.
                if (isCancelled())
                {
                    return false;
                }
                step();
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown by the copy helpers returns false without counting a failure
                // or recording a problem.
                return false;
            }
            catch (Exception ex) when (IsFileFailure(ex))
            {
                // Exceptions that IsFileFailure rejects are not caught here and propagate out of
                // the sync.
                error = ex;
            }

            if (isCancelled())
            {
                return false;
            }

            // A full destination and a dead folder end the whole sync; retrying a
            // hundred more files in one that just vanished is only noise.
            if (isFatal?.Invoke(error) == true)
            {
                // A fatal error is counted in Failed but not added to Problems; the callback has
                // already set the flag that accounts for it.
                result.Failed++;
                return false;
            }

            // isFatal is consulted first, so when a root has gone missing the run ends as
            // unavailable without any network pauses.
            if (IsNetworkFailure(error))
            {
                // A share that hiccups for a few seconds shouldn't cost the rest of a
                // long sync: pause and retry first, then mark the share lost.
                if (recoveries < NetworkRetries && Pause(NetworkRetryDelay * (recoveries + 1), isCancelled))
                {
                    recoveries++;
                    continue;
                }
                if (isCancelled())
                {
                    return false;
                }

                // Problems is capped at 500 entries, so Failed can exceed Problems.Count on a
                // large run.
                result.Failed++;
                if (result.Problems.Count < 500)
                {
                    result.Problems.Add(new SyncProblem(path, operation, DescribeFailure(error)));
                }
                result.ConnectionLost = true;
                // A dead source must not drive a purge of the destination; nothing has
                // been wiped so far, and the flag only guards the work still to come.
                result.FolderBecameUnavailable = true;
                return false;
            }

            // Any answer other than Retry ends the loop with false; Retry loops back and runs the
            // whole step again from the start.
            if (Decide(result, options, path, operation, DescribeFailure(error)) != SyncProblemAction.Retry)
            {
                break;
            }
        }

        return false;
    }

    /// <summary>Sleep for the interruption window in short pieces, so cancel stays responsive.</summary>
    private static bool Pause(TimeSpan time, Func<bool> isCancelled)
    {
        // Example: a 6 s pause sleeps about 60 slices of 100 ms and checks cancellation before
        // each slice; a pause under 100 ms sleeps once for its full length.
        var until = DateTime.UtcNow + time;
        while (DateTime.UtcNow < until)
        {
            if (isCancelled())
            {
                return false;
            }
            Thread.Sleep(time < TimeSpan.FromMilliseconds(100) ? time : TimeSpan.FromMilliseconds(100));
        }
        // Returns false if cancellation arrived during the last slice, so Attempt stops instead of
        // retrying.
        return !isCancelled();
    }

    /// <summary>True when the error, or one it wraps, is a lost network path or share.</summary>
    public static bool IsNetworkFailure(Exception error)
    {
        // Whichever exception layer actually carried the Win32 fact.
        for (var current = error; current is not null; current = current.InnerException!)
        {
            // Only Win32-wrapped HResults, whose upper 16 bits are 0x8007, are considered, and
            // their low 16 bits are compared with the listed codes.
            if (current.HResult >>> 16 == 0x8007 &&
                (current.HResult & 0xFFFF) is
                    21 or 51 or 52 or 53 or 54 or 55 or 57 or 58 or 59 or 64 or 67 or 71 or 121 or
                    1167 or 1203 or 1219 or 1222 or 1225 or 1229 or 1231 or 1232 or 1236 or 1265 or
                    1311 or 1326 or 1396 or 2250 or 2401 or 2404)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Applies the caller's chosen policy, including Retry.</summary>
    private static SyncProblemAction Decide(
        SyncResult result,
        SyncOptions options,
        string path,
        string operation,
        string reason)
    {
        var problem = new SyncProblem(path, operation, reason);
        SyncProblemAction action;
        try
        {
            // A missing handler, or one that throws, yields Skip instead of an exception escaping
            // from the sync.
            action = options.Problems?.Handle(problem) ?? SyncProblemAction.Skip;
        }
        catch (Exception)
        {
            action = SyncProblemAction.Skip;
        }

        if (action == SyncProblemAction.Retry)
        {
            // Let the caller re-run the whole (small, isolated) file operation.
            return action;
        }

        // Skip and Stop both count a failure and record the problem, up to 500 entries. Stop also
        // sets StoppedOnProblem, which the sync loops check after each operation.
        result.Failed++;
        if (result.Problems.Count < 500)
        {
            result.Problems.Add(problem);
        }
        if (action == SyncProblemAction.Stop)
        {
            result.StoppedOnProblem = true;
        }
        return action;
    }

    /// <summary>
    /// Turns a Win32/I/O fault into a plain sentence — "the file is open in another program",
    /// not a hex code.
    /// </summary>
    public static string DescribeFailure(Exception error)
    {
        if (error is ReplaceException)
        {
            return "A folder with the same name is in the way of this file.";
        }

        // Example: HResult 0x80070020 has low part 32 and returns the "open in another program"
        // sentence. Codes listed here win over the generic network sentence below, even where
        // IsNetworkFailure would also match them.
        var code = error.HResult & 0xFFFF;
        if ((error.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000))
        {
            switch (code)
            {
                case 32:
                    return "The file is open in another program.";
                case 33:
                    return "Another program has locked part of the file.";
                case 5:
                    return "Access is denied: you don’t have permission, or the file is read-only or in use.";
                case 23:
                    return "The file can’t be read: the disk reports a data error. The file may be damaged.";
                case 1392:
                    return "The file or folder is damaged and can’t be read.";
                case 1117:
                    return "The drive reported an input/output error.";
                case 2:
                case 3:
                    return "The item is no longer there.";
                case 111:
                case 206:
                    return "The path is too long for the destination.";
                case 87:
                case 123:
                    return "The name isn’t allowed on the destination drive.";
                case 1219:
                case 1326:
                    return "The sign-in to the network share was refused.";
                case 121:
                    return "The network folder took too long to answer.";
                case 21:
                case 1167:
                    return "The drive isn’t connected.";
                case 1920:
                    return "The file can’t be opened by the system (it may be an online-only or protected file).";
                case 225:
                case 226:
                    return "Windows security blocked the file because it looks harmful.";
                case 19:
                    return "The destination is write-protected.";
            }
        }
        if (IsNetworkFailure(error))
        {
            return "The connection to the network folder was lost.";
        }
        // Type checks come after the code table, so a Win32 access-denied code keeps its own
        // wording.
        if (error is UnauthorizedAccessException)
        {
            return "Access is denied: you don’t have permission, or the item is read-only or in use.";
        }
        if (error is PathTooLongException)
        {
            return "The path is too long.";
        }
        // Last resort: the exception's own message, or a fixed sentence when that message is
        // blank.
        var message = error.Message.Trim();
        return message.Length > 0
            ? message
            : "Windows couldn’t complete the operation.";
    }

    /// <summary>
    /// Example with verification off: source 12:00:03 against destination 12:00:00 at equal size
    /// gives 3 s, above the 2 s tolerance, so the file is copied. At 12:00:01 it is skipped, and
    /// any size difference with a non-negative delta copies.
    /// </summary>
    internal static bool ShouldCopy(
        string sourcePath,
        Entry source,
        string destinationPath,
        Entry? destination,
        bool useCrcVerification,
        Func<bool> isCancelled)
    {
        if (isCancelled())
        {
            return false;
        }
        // No destination entry means there is nothing to compare or protect, so the file is
        // copied.
        if (destination is not { } current)
        {
            return true;
        }
        var delta = source.LastWriteUtc - current.LastWriteUtc;
        if (delta < TimeSpan.Zero)
        {
            // A destination copy newer than the source is left alone.
            return false;
        }
        // Size plus content verification is more reliable on removable hardware
        // than trusting timestamps. Timestamp-only fallback preserves old behavior
        // when verification is turned off.
        if (useCrcVerification && source.Length == current.Length)
        {
            // With verification on and equal sizes, content alone decides, and a newer timestamp
            // over matching CRCs is not copied. The trailing isCancelled check keeps a hash
            // aborted by cancellation from being read as a mismatch.
            return !FilesMatchByCrc(sourcePath, destinationPath, isCancelled) && !isCancelled();
        }
        return delta > TimestampTolerance || source.Length != current.Length;
    }

    private static void CopyChecked(
        string sourceRoot,
        string source,
        Entry expectedSource,
        string destinationRoot,
        string destination,
        Entry? expectedDestination,
        Func<bool> isCancelled)
    {
        // The same check runs twice: once before any bytes move, and again from CopyReplacingItem
        // after the temporary is flushed and just before the move.
        Action verifyUnchanged = () =>
        {
            RequireDirectoryPath(sourceRoot, Path.GetDirectoryName(source)!);
            RequireDirectoryPath(destinationRoot, Path.GetDirectoryName(destination)!);

            // Read metadata through the exact expected parent chain immediately before
            // replacing. The traversal itself is not one Win32 operation; this keeps a
            // swapped/renamed ancestor from receiving the opened source or overwriting
            // an unrelated destination outside the user's selected tasks.
            var currentSource = ReadEntry(source) ?? throw new FileNotFoundException("The source file is no longer there.", source);
            // With a null expected destination, SameSnapshot demands that nothing exists at the
            // destination yet.
            if (!SameSnapshot(currentSource, expectedSource) ||
                !SameSnapshot(ReadEntry(destination), expectedDestination))
            {
                throw new IOException("The source or destination changed during the sync. Existing files were kept.");
            }
        };

        // Checked once before copying and again right before the replacement.
        verifyUnchanged();
        CopyReplacingItem(source, destination, isCancelled, verifyUnchanged);
    }

    /// <summary>
    /// True only when both are null, or when both exist with equal attributes, length and write
    /// time. RequireRegularItem throws first if the current item has become a link.
    /// </summary>
    private static bool SameSnapshot(Entry? actual, Entry? expected)
    {
        if (actual is not { } now)
        {
            return expected is null;
        }
        RequireRegularItem(now);
        return expected is { } before &&
            now.Attributes == before.Attributes &&
            now.Length == before.Length &&
            // Both values come from the same file metadata, so exact ticks are stable.
            now.LastWriteUtc == before.LastWriteUtc;
    }

    /// <summary>
    /// Writes into a temporary in the destination folder, flushes it, then replaces the destination
    /// name with one move. A failure or cancellation at any step tries to delete the temporary and
    /// rethrows.
    /// </summary>
    private static void CopyReplacingItem(string source, string destination, Func<bool>? isCancelled, Action? verifyUnchanged)
    {
        if (isCancelled?.Invoke() == true)
        {
            throw new OperationCanceledException();
        }

        var parent = Path.GetDirectoryName(destination)
            ?? throw new IOException("The destination has no parent folder.");
        // Creates the parent when absent. In two-way sync only files are indexed, so a file's
        // folder on the other side is first made here.
        Directory.CreateDirectory(parent);
        if (Directory.Exists(destination))
        {
            throw new ReplaceException();
        }

        // Generated names are ".mivelor-", 32 digits from Guid "N" format and ".tmp", 46
        // characters in all. This is the exact shape IsGeneratedTemporaryItem accepts for leftover
        // cleanup.
        var temporary = Path.Combine(parent, ".mivelor-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // Copy into a temporary beside the destination; the cancel flag is passed along.
            NativeFile.Copy(source, temporary, isCancelled);
            if (isCancelled?.Invoke() == true)
            {
                throw new OperationCanceledException();
            }
            // The copied bytes are forced to disk before the temporary can take the destination
            // name.
            FlushCopy(temporary);
        }
        catch
        {
            TryDelete(temporary);
            throw;
        }

        try
        {
            // Cancellation wins exactly until the replacement publishes the
            // destination name.
            verifyUnchanged?.Invoke();
            if (isCancelled?.Invoke() == true)
            {
                throw new OperationCanceledException();
            }
            try
            {
                // The temporary sits in the destination's own folder, so the move stays on one
                // volume and needs no second copy of the data.
                File.Move(temporary, destination, overwrite: true);
            }
            catch (UnauthorizedAccessException)
            {
                // Only a read-only destination gets a second try: the flag is cleared, the move is
                // repeated, and the original attributes are put back if that also fails.
                var attributes = File.GetAttributes(destination);
                if ((attributes & FileAttributes.ReadOnly) == 0)
                {
                    throw;
                }
                File.SetAttributes(destination, attributes & ~FileAttributes.ReadOnly);
                try
                {
                    File.Move(temporary, destination, overwrite: true);
                }
                catch
                {
                    File.SetAttributes(destination, attributes);
                    throw;
                }
            }
        }
        catch
        {
            TryDelete(temporary);
            throw;
        }
    }

    private static void FlushCopy(string path)
    {
        // Opening for write needs the read-only flag off, so a read-only attribute on the
        // temporary is cleared around the flush and restored afterwards.
        var attributes = File.GetAttributes(path);
        var readOnly = (attributes & FileAttributes.ReadOnly) != 0;
        if (readOnly)
        {
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
        {
            stream.Flush(flushToDisk: true);
        }
        if (readOnly)
        {
            File.SetAttributes(path, attributes);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // Setting Normal clears read-only and hidden first, so Delete is not refused
                // because of them.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }
        catch (Exception ex) when (IsFileFailure(ex))
        {
            // A leftover hidden temporary must not hide the original failure.
        }
    }

    /// <summary>
    /// Returns false when nothing is there, so the purge counts only items it actually removed.
    /// </summary>
    private static bool DeleteFile(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            return false;
        }
        if ((info.Attributes & FileAttributes.ReadOnly) != 0)
        {
            info.Attributes &= ~FileAttributes.ReadOnly;
        }
        info.Delete();
        return true;
    }

    /// <summary>False when the folder still has visible or hidden children. Never recursive.</summary>
    private static bool DeleteDirectoryIfEmpty(string path)
    {
        if (!Directory.Exists(path))
        {
            return false;
        }
        try
        {
            // Non-recursive: a folder that is not empty returns false below, and any other
            // IOException propagates to Attempt.
            Directory.Delete(path, recursive: false);
            return true;
        }
        catch (IOException ex) when ((ex.HResult & 0xFFFF) == DirectoryNotEmpty)
        {
            return false;
        }
    }

    /// <summary>
    /// Compared with the low 16 bits of the HResult in DeleteDirectoryIfEmpty.
    /// </summary>
    private const int DirectoryNotEmpty = 145;

    // Full volume is expected to be a normal outcome on removable storage.
    public static bool IsOutOfSpace(Exception error)
    {
        // Walks the InnerException chain like IsNetworkFailure and matches only Win32-wrapped
        // HResults against the listed codes.
        for (var current = error; current is not null; current = current.InnerException!)
        {
            // Disk full, handle disk full, and the two codes right after 1294.
            if (current.HResult >>> 16 == 0x8007 &&
                (current.HResult & 0xFFFF) is 39 or 112 or 1295 or 1296)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>True when fewer than 50 MiB remain. Used to warn before starting, not per file.</summary>
    public static bool IsVolumeNearlyFull(string path)
    {
        // A null from FreeBytes reads as not nearly full.
        var free = NativeFile.FreeBytes(path);
        return free is { } bytes && bytes < MinimumFreeBytes;
    }

    /// <summary>
    /// Example: "D:\Data" on a drive labelled Backup gives "Backup (D:)", an unlabelled or
    /// not-ready drive gives "D:", and "\\server\share\x" gives "\\server\share". Errors give null.
    /// </summary>
    public static string? VolumeName(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }
            // A UNC root has no drive label; the share itself names the volume.
            if (root.StartsWith("\\\\", StringComparison.Ordinal))
            {
                return root.TrimEnd('\\');
            }
            var drive = new DriveInfo(root);
            var letter = root.TrimEnd('\\');
            var label = drive.IsReady ? drive.VolumeLabel : "";
            return string.IsNullOrWhiteSpace(label) ? letter : label + " (" + letter + ")";
        }
        catch (Exception ex) when (IsFileFailure(ex) || ex is ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps each relative path to its Entry for the whole tree and reports whether any folder
    /// failed to list. Cancellation also counts as an error, so a partial scan never lets a purge
    /// run.
    /// </summary>
    private static (Dictionary<string, Entry> Paths, bool HadErrors) ScanEntries(
        string root,
        bool includeHidden,
        IReadOnlyList<string> ignored,
        bool filesOnly,
        Func<bool> isCancelled)
    {
        root = NormalizeRoot(root);
        var paths = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        var hadErrors = false;
        Walk(root, includeHidden, ignored, isCancelled, (_, _) => { hadErrors = true; }, (relative, entry) =>
        {
            if (!filesOnly || !entry.IsDirectory)
            {
                paths.Add(relative, entry);
            }
        });
        return (paths, hadErrors || isCancelled());
    }

    /// <summary>
    /// Records files only, keyed case-insensitively by relative path, with Name emptied because the
    /// key carries the path. Folder read errors are counted, recorded and flag ConnectionLost when
    /// network-related; the walk goes on past them, so SyncBidirectional checks Failed afterwards.
    /// </summary>
    private static Dictionary<string, Entry> FileDates(
        string root,
        bool includeHidden,
        IReadOnlyList<string> ignored,
        Func<bool> isCancelled,
        ISyncProgress progress,
        string label,
        SyncResult result)
    {
        var files = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        Walk(root, includeHidden, ignored, isCancelled, (directory, error) =>
        {
            result.Failed++;
            if (result.Problems.Count < 500)
            {
                result.Problems.Add(new SyncProblem(directory, "Read folder", DescribeFailure(error)));
            }
            if (IsNetworkFailure(error))
            {
                result.ConnectionLost = true;
            }
        }, (relative, entry) =>
        {
            if (entry.IsDirectory)
            {
                return;
            }
            progress.Report(label + ": " + relative);
            files[relative] = entry with { Name = "" };
        });
        return files;
    }

    /// <summary>
    /// Depth-first traversal with its own stack. Each accepted entry is passed to visit before a
    /// directory is queued, and a folder that fails to list is reported once through onError with
    /// its subtree left out. Entries ShouldSkip rejects are neither visited nor descended into.
    /// </summary>
    private static void Walk(
        string root,
        bool includeHidden,
        IReadOnlyList<string> ignored,
        Func<bool> isCancelled,
        Action<string, Exception> onError,
        Action<string, Entry> visit)
    {
        var pending = new Stack<string>();
        pending.Push("");

        while (pending.Count > 0)
        {
            if (isCancelled())
            {
                return;
            }

            var relativeDirectory = pending.Pop();
            var absoluteDirectory = relativeDirectory.Length == 0 ? root : Path.Combine(root, relativeDirectory);
            List<Entry> entries;
            try
            {
                // A folder that became a link after its parent was listed makes
                // RequireDirectoryPath throw, so it goes to onError instead of being followed.
                RequireDirectoryPath(root, absoluteDirectory);
                entries = List(absoluteDirectory);
            }
            catch (Exception ex) when (IsFileFailure(ex))
            {
                onError(absoluteDirectory, ex);
                continue;
            }

            foreach (var entry in entries)
            {
                if (isCancelled())
                {
                    return;
                }
                var relative = relativeDirectory.Length == 0 ? entry.Name : relativeDirectory + "\\" + entry.Name;
                if (ShouldSkip(entry, relative, includeHidden, ignored))
                {
                    continue;
                }
                visit(relative, entry);
                if (entry.IsDirectory)
                {
                    pending.Push(relative);
                }
            }
        }
    }

    private static List<Entry> List(string directory)
    {
        var entries = new List<Entry>();
        var duplicates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // One listing: attributes, times, and size all arrive with each entry, where
        // opening every item individually would be a round trip per file on a network share.
        foreach (var entry in new FileSystemEnumerable<Entry>(
            directory,
            static (ref FileSystemEntry entry) => new Entry(
                entry.FileName.ToString(),
                entry.Attributes,
                entry.LastWriteTimeUtc.UtcDateTime,
                entry.Length),
            ListOptions))
        {
            // Two names equal under OrdinalIgnoreCase, such as "a.txt" and "A.txt", abort the
            // whole listing; the case-insensitive maps keyed by name or relative path in this
            // class cannot keep both.
            if (!duplicates.Add(entry.Name))
            {
                throw new IOException(
                    "This folder contains names that differ only by letter case. The folder was left untouched.");
            }
            entries.Add(entry);
        }

        return entries;
    }

    /// <summary>
    /// Reads one path's metadata on demand and returns null when the item or its folder is missing;
    /// other errors propagate. Directories report length 0.
    /// </summary>
    private static Entry? ReadEntry(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            var info = new FileInfo(path);
            return new Entry(
                info.Name,
                attributes,
                info.LastWriteTimeUtc,
                (attributes & FileAttributes.Directory) == 0 ? info.Length : 0);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Example: root "D:\Sync" and directory "D:\Sync\a\b" check "D:\Sync\a" and then "D:\Sync\a\b"
    /// for the link attribute; the root itself is not checked. A directory outside the root throws.
    /// </summary>
    private static void RequireDirectoryPath(string root, string directory)
    {
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException("The sync folder is unavailable.");
        }
        if (string.Equals(root, directory, StringComparison.OrdinalIgnoreCase))
        {
            // The root itself needs no link check.
            return;
        }

        // A drive root such as "D:\" still ends in a separator after NormalizeRoot, so no second
        // separator is added.
        var rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!directory.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("The item is outside the sync folder.");
        }

        var current = root;
        foreach (var component in directory[rootPrefix.Length..].Split(Path.DirectorySeparatorChar))
        {
            current = Path.Combine(current, component);
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("A folder link was left untouched.");
                }
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                // An absent destination subtree has no links below it; recursion creates
                // only real components.
                break;
            }
        }
    }

    /// <summary>
    /// Any reparse point counts as a link, whatever its kind.
    /// </summary>
    private static bool IsLinked(Entry entry) => (entry.Attributes & FileAttributes.ReparsePoint) != 0;

    private static void RequireRegularItem(Entry entry)
    {
        if (IsLinked(entry))
        {
            throw new IOException("A link was left untouched.");
        }
    }

    // Junctions, symlinks, and other reparse points are never followed — a link
    // can point outside the sync tree, or in a loop — and the temporary files an
    // interrupted copy of this program leaves behind are never synced as real ones.
    private static bool ShouldSkip(Entry entry, string relative, bool includeHidden, IReadOnlyList<string> ignored)
    {
        if (IsTemporaryItem(entry.Name) || IsLinked(entry))
        {
            return true;
        }

        // Both Hidden and System must be set, and only on a directory; a hidden system file is
        // left to the hidden-file rule below.
        var isSystem = entry.IsDirectory &&
            (entry.Attributes & (FileAttributes.Hidden | FileAttributes.System)) ==
            (FileAttributes.Hidden | FileAttributes.System);
        if (isSystem)
        {
            // Hidden system folders such as "System Volume Information" and "$RECYCLE.BIN"
            // hold OS metadata and often refuse access, which would otherwise block the
            // whole sync.
            return true;
        }

        if (!includeHidden && IsHidden(entry))
        {
            return true;
        }
        return ShouldIgnorePath(relative, ignored);
    }

    // Hidden user data is skipped unless the folder pair deliberately includes it.
    // Temporary leftovers are still never user files, even with the option enabled.

    internal static bool IsHidden(Entry entry)
    {
        // A leading dot counts as hidden even without the attribute, so ".config" is skipped
        // unless hidden files are included.
        return (entry.Attributes & FileAttributes.Hidden) != 0 ||
            entry.Name.StartsWith('.');
    }

    /// <summary>
    /// Matches on prefix and suffix alone, so every name of this form is skipped during walks,
    /// while leftover cleanup also requires the exact generated shape.
    /// </summary>
    public static bool IsTemporaryItem(string name) =>
        name.StartsWith(".mivelor-", StringComparison.OrdinalIgnoreCase) &&
        name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: ".mivelor-" plus 32 characters that parse as a Guid in "N" form plus ".tmp" is 46
    /// characters and passes. ".mivelor-notes.tmp" fails, so it is skipped in walks but never
    /// deleted by the cleanup.
    /// </summary>
    private static bool IsGeneratedTemporaryItem(string name) =>
        name.Length == ".mivelor-".Length + 32 + ".tmp".Length &&
        IsTemporaryItem(name) &&
        Guid.TryParseExact(
            name.AsSpan(".mivelor-".Length, 32),
            "N",
            out _);

    /// <summary>
    /// Example: "D:\Data\" becomes "D:\Data", while "D:\" is returned as is, since trimming it
    /// would leave the drive-relative "D:".
    /// </summary>
    private static string NormalizeRoot(string path)
    {
        var full = Path.GetFullPath(path);
        var pathRoot = Path.GetPathRoot(full);
        if (full.Length <= (pathRoot?.Length ?? 0))
        {
            return full;
        }
        return full.TrimEnd('\\', '/');
    }

    public static string NormalizeIgnoredPath(string path)
    {
        // Example: " \Photos\Old\ " becomes " /Photos/Old/ ", then "/Photos/Old/", then
        // "Photos/Old". Normalize uses form C, so composed and decomposed accents compare equal.
        return path.Replace('\\', '/').Normalize().Trim().Trim('/');
    }

    /// <summary>
    /// Empty entries are dropped, and duplicates differing only in case keep the first spelling.
    /// </summary>
    public static List<string> NormalizedIgnoredFolders(IEnumerable<string> rawPaths)
    {
        var list = new List<string>();
        foreach (var raw in rawPaths)
        {
            var normalized = NormalizeIgnoredPath(raw);
            if (normalized.Length > 0 &&
                !list.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(normalized);
            }
        }
        return list;
    }

    /// <summary>
    /// Example with ignored "Photos/Old": "Photos/Old" matches by equal length, and
    /// "Photos/Old/x.jpg" matches because index 10 is "/". "Photos/Older" does not match, since
    /// index 10 is "e".
    /// </summary>
    public static bool ShouldIgnorePath(string relativePath, IReadOnlyList<string> ignoredFolders)
    {
        if (ignoredFolders.Count == 0)
        {
            return false;
        }
        var normalized = NormalizeIgnoredPath(relativePath);
        if (normalized.Length == 0)
        {
            return false;
        }
        foreach (var ignored in ignoredFolders)
        {
            if (normalized.Length == ignored.Length)
            {
                if (normalized.Equals(ignored, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            else if (normalized.Length > ignored.Length &&
                normalized[ignored.Length] == '/' &&
                normalized.StartsWith(ignored, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Example: root "D:\Sync" and path "D:\Sync\Photos\" give "Photos"; the root itself gives "",
    /// and a path outside the root gives null.
    /// </summary>
    public static string? RelativePath(string path, string root)
    {
        // Normalize both sides so differently written forms of the same path
        // compare equal. Otherwise the ignore list silently matches nothing.
        var fullPath = NormalizeRoot(path);
        var fullRoot = NormalizeRoot(root);
        if (fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }
        var prefix = fullRoot.EndsWith('\\') ? fullRoot : fullRoot + "\\";
        if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return fullPath[prefix.Length..];
    }

    /// <summary>CRC equality is the verification signal, not proof against an adversary.</summary>
    public static bool FilesMatchByCrc(string left, string right, Func<bool>? isCancelled = null)
    {
        isCancelled ??= Never;
        if (isCancelled())
        {
            return false;
        }
        try
        {
            if (new FileInfo(left).Length != new FileInfo(right).Length)
            {
                return false;
            }
            return Crc32Of(left, isCancelled) is { } leftCrc &&
                Crc32Of(right, isCancelled) is { } rightCrc &&
                leftCrc == rightCrc;
        }
        catch (Exception ex) when (IsFileFailure(ex))
        {
            return false;
        }
    }

    /// <summary>CRC is used for change detection. Equal CRCs are not cryptographic identity.</summary>
    public static uint? Crc32Of(string path, Func<bool>? isCancelled = null)
    {
        isCancelled ??= Never;
        // Rent may return a larger array than asked for, and reads use buffer.Length, so the whole
        // rented array is filled. Buffer size 0 turns off FileStream's own buffering, and the
        // share flags let other programs keep the file open for writing or deletion while it is
        // hashed.
        var buffer = ArrayPool<byte>.Shared.Rent(1024 * 1024);
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 0, FileOptions.SequentialScan);
            var hash = new Crc32();
            while (true)
            {
                if (isCancelled())
                {
                    return null;
                }
                var read = stream.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    break;
                }
                hash.Append(buffer.AsSpan(0, read));
            }
            // Null from this method, on cancellation or a file failure, makes FilesMatchByCrc
            // report no match.
            return hash.GetCurrentHashAsUInt32();
        }
        catch (Exception ex) when (IsFileFailure(ex))
        {
            return null;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Example: Copied 3, Deleted 0, Failed 1 gives "Folder pair "X" synced: 3 file(s) copied. 1
    /// item(s) could not be copied or deleted." With nothing copied or deleted, the "up-to-date"
    /// sentence still leads before any failure sentence.
    /// </summary>
    public static string CompletionMessage(string taskName, SyncResult result)
    {
        string message;
        if (result.Copied == 0 && result.Deleted == 0)
        {
            message = "Folder pair \"" + taskName + "\" is already up-to-date.";
        }
        else
        {
            var details = new List<string>(2);
            if (result.Copied > 0)
            {
                details.Add($"{result.Copied} file(s) copied");
            }
            if (result.Deleted > 0)
            {
                details.Add($"{result.Deleted} item(s) deleted");
            }
            message = $"Folder pair \"{taskName}\" synced: {string.Join(", ", details)}.";
        }

        if (result.Failed > 0)
        {
            message += $" {result.Failed} item(s) could not be copied or deleted.";
        }

        if (result.PurgeSkippedForSafety)
        {
            message += " Purge was skipped for safety because a folder was empty, changed, or could not be verified.";
        }
        return message;
    }

    /// <summary>
    /// Exception types treated as per-item file problems throughout this class; ArgumentException
    /// is included, so an invalid path fails one item instead of the whole run.
    /// </summary>
    internal static bool IsFileFailure(Exception ex) => ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException;

    /// <summary>
    /// Reporter that discards every message, used when the caller passes none.
    /// </summary>
    private sealed class NoProgress : ISyncProgress
    {
        public static readonly NoProgress Instance = new();

        public void Report(string item, bool force = false)
        {
        }
    }
}
