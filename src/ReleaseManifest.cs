/*
 * Defines the manifest and installed-release records and checks each manifest against an
 * allow-list of file paths loaded once from an embedded JSON resource. Validate requires a
 * constrained version string, a fixed entrypoint, and 1 to 200 unique allowed files. Each file
 * must be 1 byte to 1 GiB with a lowercase SHA-256, the total must stay within 4 GiB, and the
 * entrypoint must be among the files; any breach throws.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
namespace PrivaNia;
internal sealed record Release(string Version, string Entrypoint, ReleaseFile[] Files);
internal sealed record ReleaseFile(string Path, long Size, string Sha256);
internal sealed record InstalledRelease(Release Manifest, string Directory);
internal static class ReleaseManifestPolicy
{
    static HashSet<string> LoadPolicy()
    {
        using var stream=typeof(ReleaseManifestPolicy).Assembly.GetManifestResourceStream("PrivaNia.DistributionPolicy")??throw new InvalidOperationException("Politique de téléchargement absente.");
        using var document=JsonDocument.Parse(stream);
        // Merges requiredFiles and optionalFiles into one case-insensitive set; a null entry
        // becomes an empty string, which never matches because Validate rejects empty paths.
        return new(new[]{"requiredFiles","optionalFiles"}.SelectMany(section=>document.RootElement.GetProperty(section).EnumerateArray()).Select(file=>file.GetString()??""),StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Loaded by the static initializer, so a missing resource surfaces as a
    /// TypeInitializationException on the first use of the class.
    /// </summary>
    static readonly HashSet<string> allowed=LoadPolicy();
    public static void Validate(Release manifest)
    {
        if(manifest is null||string.IsNullOrEmpty(manifest.Version)||!Regex.IsMatch(manifest.Version,"^[A-Za-z0-9_-]{1,64}$")||manifest.Entrypoint!="ElveVio.exe"||manifest.Files is null||manifest.Files.Length<1||manifest.Files.Length>200)throw new InvalidOperationException("Manifest invalide.");
        var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
        foreach(var file in manifest.Files)
        {
            // The allow-list lookup and the duplicate check are both case-insensitive, so "A.dll"
            // and "a.dll" count as one path; the hash must be lowercase hex.
            if(file is null||string.IsNullOrEmpty(file.Path)||!allowed.Contains(file.Path)||!names.Add(file.Path)||file.Size<1||file.Size>1024*1024*1024||string.IsNullOrEmpty(file.Sha256)||!Regex.IsMatch(file.Sha256,"^[a-f0-9]{64}$"))throw new InvalidOperationException("Manifest invalide ou fichier non autorisé.");
            // The running sum is checked after each file; for example, four 1 GiB files reach
            // exactly 4 GiB and pass, and a fifth throws.
            total+=file.Size;if(total>4L*1024*1024*1024)throw new InvalidOperationException("Manifest trop volumineux.");
        }
        if(!names.Contains("ElveVio.exe"))throw new InvalidOperationException("Manifest invalide.");
    }
}
