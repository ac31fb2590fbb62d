using Avalonia.Platform.Storage;

namespace SymeVel.App.Services;

/// <summary>
/// Where an open document came from and where Save writes it: a local path, a file from the
/// system's file picker, or a file handed in by another app.
/// </summary>
public abstract class DocumentLocation
{
    public abstract string FileName { get; }
    /// <summary>A path that can be written directly, or null when only <see cref="CommitAsync"/> can write.</summary>
    public virtual string? LocalPath => null;
    public virtual bool CanWrite => true;
    /// <summary>Writes the finished file at <paramref name="file"/> to this location.</summary>
    public abstract Task CommitAsync(string file);
    /// <summary>The entry for the recent list, or null when the location cannot be reopened later.</summary>
    public abstract Task<RecentFile?> ToRecentAsync();
}

public sealed class LocalLocation(string path) : DocumentLocation
{
    public override string FileName => Path.GetFileName(path);
    public override string? LocalPath => path;

    public override Task CommitAsync(string file)
    {
        if (file != path) File.Copy(file, path, overwrite: true);
        return Task.CompletedTask;
    }

    public override Task<RecentFile?> ToRecentAsync() => Task.FromResult<RecentFile?>(new RecentFile { Name = FileName, Path = System.IO.Path.GetFullPath(path) });
}

public sealed class StorageLocation(IStorageFile file) : DocumentLocation
{
    public override string FileName => file.Name;
    public override string? LocalPath { get; } = file.TryGetLocalPath();

    public override async Task CommitAsync(string source)
    {
        // A file that was written straight to the local path needs no copy.
        if (source == LocalPath) return;
        await using var input = File.OpenRead(source);
        await using var output = await file.OpenWriteAsync();
        await input.CopyToAsync(output);
    }

    public override async Task<RecentFile?> ToRecentAsync()
    {
        if (LocalPath != null) return new RecentFile { Name = FileName, Path = LocalPath };
        // Files without a path (content providers, sandboxes) are reopened through a bookmark.
        if (!file.CanBookmark || await file.SaveBookmarkAsync() is not { } bookmark) return null;
        return new RecentFile { Name = FileName, Bookmark = bookmark, Location = file.Path.Host };
    }
}

/// <summary>A file another app handed in; <c>writeBack</c> returns it to that app and says whether that worked.</summary>
public sealed class ExternalLocation(string name, string where, Func<string, Task<bool>> writeBack) : DocumentLocation
{
    private bool _canWrite = true;

    public override string FileName => name;
    public override bool CanWrite => _canWrite;

    public override async Task CommitAsync(string file)
    {
        if (await writeBack(file)) return;
        // After a refused write-back the next save asks for a new place.
        _canWrite = false;
        throw new IOException($"„{name}“ konnte nicht nach {where} zurückgeschrieben werden.");
    }

    // Files handed in by other apps are not kept in the recent list.
    public override Task<RecentFile?> ToRecentAsync() => Task.FromResult<RecentFile?>(null);
}
