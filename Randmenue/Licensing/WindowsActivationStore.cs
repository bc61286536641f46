using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Randmenue.Licensing;

// Activation state is kept DPAPI-protected for the current user. Unreadable
// state is treated as "no state".
internal sealed class WindowsActivationStore : IActivationStore
{
    // Ties the blob to this application rather than every DPAPI consumer.
    // This is obfuscation, not protection: any process of the same user can
    // read it, and an elevated process can imitate the caller's user SID
    // regardless.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Randmenue.Activation.v2");
    /// <summary>
    /// The directory is created only when saving, so loading never creates it.
    /// </summary>
    private string dir;
    private readonly string path;

    public WindowsActivationStore(string root)
    {
        dir = root;
        path = Path.Combine(dir, "activation.bin");
    }

    public ActivationState Load()
    {
        try
        {
            if (!File.Exists(path))
                return new ActivationState(null, null, null, null);
            // Oversized files are ignored before decryption, which bounds the work done on
            // tampered data.
            if (new FileInfo(path).Length > 32 * 1024)
                return new ActivationState(null, null, null, null); // fail-safe reset
            // A JSON null payload also falls back to empty state.
            return JsonSerializer.Deserialize<ActivationState>(ProtectedData.Unprotect(
                File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser)) ?? new ActivationState(null, null, null, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or CryptographicException or JsonException)
        {
            return new ActivationState(null, null, null, null);
        }
    }

    public void Save(ActivationState state)
    {
        Directory.CreateDirectory(dir);
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state),
            Entropy, DataProtectionScope.CurrentUser);
        // Writing to a temporary file, flushing it to disk and then renaming it means a crash
        // leaves either the old file or the new one, never a partial file.
        var temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, path, overwrite: true);
    }
}
