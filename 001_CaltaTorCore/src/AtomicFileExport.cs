namespace CaltaTor.Core;

/// <summary>
/// Saves a file so that the destination holds either its old contents or the complete copy: the
/// bytes go to a hidden ".caltator-save-*" file beside the target, the source is validated once
/// more, and only then is the staged file moved into place. The staged file never outlives a
/// failure or a cancellation.
/// </summary>
public static class AtomicFileExport
{
    public static async Task Copy(string sourcePath, string targetPath, Func<CancellationToken, Task> validate, CancellationToken cancellationToken, bool overwrite = true)
    {
        var target = Path.GetFullPath(targetPath);
        var folder = Path.GetDirectoryName(target) ?? throw new IOException("Папка для сохранения недоступна.");
        var staged = Path.Combine(folder, ".caltator-save-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using (var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            await using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                await input.CopyToAsync(output, cancellationToken);
                await output.FlushAsync(cancellationToken);
            }
            cancellationToken.ThrowIfCancellationRequested();
            await validate(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(staged, target, overwrite);
        }
        finally
        {
            try { File.Delete(staged); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
