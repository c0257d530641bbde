/*
 * Asks the server for the latest release manifest, installs its files into a fresh versioned
 * folder under the install root, and then points current.json at that folder. Latest posts the key
 * and current version with a device header, caps the manifest at 128 KiB and validates it. Install
 * validates the manifest again and reuses files from the current install whose size and SHA-256
 * still match. It downloads the remaining files into a staging folder, checking size and hash,
 * carries over config and profile files, and renames staging into place. current.json is rewritten
 * only at the very end, so ReadCurrent keeps seeing the old install until then.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Http.Json;
namespace PrivaNia;
/// <summary>
/// Thrown for 401, 403 and 426 replies, so callers can tell license problems apart from other
/// InvalidOperationException failures; the default message covers an unauthorized key.
/// </summary>
internal sealed class LicenseRejectedException(string message = "Clé invalide, expirée ou révoquée.") : InvalidOperationException(message);
internal sealed class ReleaseInstaller(HttpClient http, string root, string? deviceId = null)
{
    static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// When no id is passed, the shared device identity is used; Latest requires it to be exactly
    /// 64 characters.
    /// </summary>
    readonly string device = deviceId ?? DeviceIdentity.Current;
    /// <summary>
    /// Turns license-related status codes into LicenseRejectedException and returns quietly for
    /// every other status, so callers must still check for success themselves. On 403 the body is
    /// read and searched for DEVICE_MISMATCH to choose between the two messages.
    /// </summary>
    async Task CheckAccess(HttpResponseMessage response,CancellationToken token)
    {
        if(response.StatusCode==HttpStatusCode.Unauthorized)throw new LicenseRejectedException();
        if(response.StatusCode==HttpStatusCode.Forbidden)throw new LicenseRejectedException((await response.Content.ReadAsStringAsync(token)).Contains("DEVICE_MISMATCH")?"Cette clé est déjà liée à un autre PC. Contacte le propriétaire pour changer d’appareil.":"L’appareil a été réinitialisé. Saisis à nouveau ta clé pour l’activer.");
        if(response.StatusCode==HttpStatusCode.UpgradeRequired)throw new LicenseRejectedException("Télécharge le dernier lanceur depuis launcher-downloads.example.");
    }
    /// <summary>
    /// Normalized once to a full path with no trailing separator, so OwnedDirectory can compare
    /// parent paths by plain string equality.
    /// </summary>
    readonly string installRoot=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    string CurrentFile=>Path.Combine(installRoot,"current.json");
    /// <summary>
    /// Returns null when the server answers 204 No Content, otherwise returns the validated
    /// manifest or throws.
    /// </summary>
    public async Task<Release?> Latest(string key, string currentVersion, CancellationToken token)
    {
        // The caller's token is linked with a 15-second timeout, and the linked token replaces it
        // for every later await in this call.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(15));token=timeout.Token;
        if(device.Length!=64)throw new InvalidOperationException("Impossible d’identifier ce PC. Vérifie les autorisations Windows.");
        using var request=new HttpRequestMessage(HttpMethod.Post,"/api/launcher/activate"){Content=JsonContent.Create(new{key,currentVersion})};request.Headers.Add("X-Kay-Device",device);
        using var response=await http.SendAsync(request,token);await CheckAccess(response,token);if(response.StatusCode==HttpStatusCode.NoContent)return null;
        if(!response.IsSuccessStatusCode)throw new InvalidOperationException("Les mises à jour sont indisponibles. Réessayez.");var stream=await response.Content.ReadAsStreamAsync(token);
        // Copies the body in chunks of up to 4 KiB and throws once it would pass 131072 bytes,
        // before any deserialization; for example, 32 full chunks reach exactly 131072 and pass,
        // while one more byte throws.
        using(stream){using var bounded=new MemoryStream();var buffer=new byte[4096];int n;while((n=await stream.ReadAsync(buffer,token))>0){if(bounded.Length+n>131072)throw new InvalidOperationException("Manifest trop volumineux.");bounded.Write(buffer,0,n);}bounded.Position=0;var release=await JsonSerializer.DeserializeAsync<Release>(bounded,json,token);ReleaseManifestPolicy.Validate(release);return release;}
    }
    /// <summary>
    /// True only for an existing file that is not a reparse point; directories fail because
    /// File.Exists is false for them.
    /// </summary>
    static bool RegularFile(string path)=>File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)==0;
    /// <summary>
    /// Accepts only a real, non-reparse directory whose immediate parent is installRoot, so a
    /// recorded folder elsewhere or nested deeper is ignored; any exception counts as not owned.
    /// </summary>
    bool OwnedDirectory(string path){try{return Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)))==installRoot&&Directory.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)==0;}catch{return false;}}
    /// <summary>
    /// Creates the root if needed and refuses to continue when the root itself is a reparse point.
    /// </summary>
    void EnsureRoot(){Directory.CreateDirectory(installRoot);if((File.GetAttributes(installRoot)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Dossier d’installation non sûr.");}
    /// <summary>
    /// Returns the recorded install, or null on any failure: a missing or non-regular pointer, one
    /// over 128 KiB, bad JSON, a directory outside the root, or a manifest that fails validation.
    /// </summary>
    public InstalledRelease? ReadCurrent()
    {
        try
        {
            EnsureRoot();if(!RegularFile(CurrentFile))return null;
            if(new FileInfo(CurrentFile).Length>131072)return null;
            var resolved=JsonSerializer.Deserialize<InstalledRelease>(File.ReadAllText(CurrentFile),json);if(resolved is null||!OwnedDirectory(resolved.Directory))return null;
            ReleaseManifestPolicy.Validate(resolved.Manifest);
            return resolved;
        }catch{return null;}
    }
    /// <summary>
    /// Walks the slash-separated path one segment at a time and rejects it if any segment is
    /// missing or is a reparse point, so a link inside the folder cannot redirect the read; the
    /// last segment must be a regular file.
    /// </summary>
    static bool SafeFile(string directory,string relative){string path=directory;foreach(var part in relative.Split('/')){path=Path.Combine(path,part);if(!Path.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)return false;}return RegularFile(path);}
    /// <summary>
    /// The size check runs before hashing; the hash comparison ignores case because
    /// Convert.ToHexString yields uppercase hex.
    /// </summary>
    static async Task<bool> Matches(string directory,ReleaseFile file,CancellationToken token){if(!SafeFile(directory,file.Path))return false;var path=Path.Combine(directory,file.Path.Replace("/",Path.DirectorySeparatorChar.ToString()));if(new FileInfo(path).Length!=file.Size)return false;using var stream=File.OpenRead(path);var hash=await SHA256.HashDataAsync(stream,token);return Convert.ToHexString(hash).Equals(file.Sha256,StringComparison.OrdinalIgnoreCase);}
    public async Task<InstalledRelease> Install(Release manifest, string key, IProgress<int>? progress, CancellationToken token)
    {
        ReleaseManifestPolicy.Validate(manifest);
        EnsureRoot();
        var previous=ReadCurrent();
        // If the same version is already installed and every listed file still matches, nothing is
        // downloaded and the existing install is returned.
        if(previous?.Manifest.Version==manifest.Version){bool valid=true;foreach(var file in manifest.Files){if(!await Matches(previous.Directory,file,token)){valid=false;break;}}if(valid){progress?.Report(100);return previous;}}
        // The staging folder gets a random name, so a failed or cancelled install leaves a
        // separate folder and never touches the live one.
        var staging=Path.Combine(installRoot,"install-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        // total is never zero, because validation requires at least one file of at least one byte,
        // so the percentage divisions never divide by zero.
        long total=manifest.Files.Sum(file=>file.Size),done=0;
        foreach(var file in manifest.Files)
        {
            token.ThrowIfCancellationRequested();
            var destination=Path.Combine(staging,file.Path.Replace("/",Path.DirectorySeparatorChar.ToString()));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            int read;
            // An unchanged file is copied from the previous install instead of downloaded, then
            // hashed again in staging; for example, with a total of 300 bytes and a 100-byte file
            // copied first, progress reports 33.
            if(previous is not null&&await Matches(previous.Directory,file,token)){File.Copy(Path.Combine(previous.Directory,file.Path.Replace("/",Path.DirectorySeparatorChar.ToString())),destination);if(!await Matches(staging,file,token))throw new InvalidOperationException("Copie locale corrompue.");done+=file.Size;progress?.Report((int)(done*100/total));continue;}
            // Each file is requested by version and path, with the key as a bearer token plus the
            // device header; ResponseHeadersRead lets the body stream instead of being buffered.
            using var request=new HttpRequestMessage(HttpMethod.Get,$"/api/launcher/file?version={Uri.EscapeDataString(manifest.Version)}&path={Uri.EscapeDataString(file.Path)}"){Headers={Authorization=new("Bearer",key)}};request.Headers.Add("X-Kay-Device",device);using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);await CheckAccess(response,token);
            if(!response.IsSuccessStatusCode)throw new InvalidOperationException("Téléchargement refusé. Réessayez.");
            using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var source=await response.Content.ReadAsStreamAsync(token);
            // Reading throws as soon as more bytes arrive than the manifest size allows; progress
            // combines the finished files with the current file's bytes and is clamped to 0–100.
            using(source){using var target=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None);var buffer=new byte[128*1024];long count=0;while((read=await source.ReadAsync(buffer,token))>0){count+=read;if(count>file.Size)throw new InvalidOperationException("Taille de fichier incorrecte.");hash.AppendData(buffer,0,read);await target.WriteAsync(buffer.AsMemory(0,read),token);progress?.Report((int)Math.Clamp((done+count)*100/total,0,100));}
                // A short body or a hash mismatch aborts the install, and the partial staging
                // folder is left on disk.
                if(count!=file.Size||!Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Vérification des fichiers échouée.");done+=count;}
        }
        // Carries over only the three named config files up to 1 MiB each, and at most 200 profile
        // JSON files up to 8 KiB each; every source must be a regular file.
        if(previous is not null){foreach(var config in new[]{"config.ini","visuals.ini","launcher.ini"})if(SafeFile(previous.Directory,config)&&new FileInfo(Path.Combine(previous.Directory,config)).Length<=1048576)File.Copy(Path.Combine(previous.Directory,config),Path.Combine(staging,config));var oldProfiles=Path.Combine(previous.Directory,"profiles");if(Directory.Exists(oldProfiles)&&(File.GetAttributes(oldProfiles)&FileAttributes.ReparsePoint)==0)foreach(var profile in Directory.EnumerateFiles(oldProfiles,"*.json").Take(200))if(RegularFile(profile)&&new FileInfo(profile).Length<=8192){Directory.CreateDirectory(Path.Combine(staging,"profiles"));File.Copy(profile,Path.Combine(staging,"profiles",Path.GetFileName(profile)));}}
        // The folder name joins the version with a fresh GUID, so reinstalling the same version
        // never collides with the folder currently in use.
        var directory=Path.Combine(installRoot,manifest.Version+"-"+Guid.NewGuid().ToString("N"));Directory.Move(staging,directory);
        // The pointer is written to a uniquely named temporary file and then moved over
        // current.json, so an interrupted write leaves the old pointer intact; the move is refused
        // if current.json is a reparse point.
        var result=new InstalledRelease(manifest,directory);var pointer=Path.Combine(installRoot,"current-"+Guid.NewGuid().ToString("N")+".json");await File.WriteAllTextAsync(pointer,JsonSerializer.Serialize(result,json),token);if(File.Exists(CurrentFile)&&!RegularFile(CurrentFile))throw new InvalidOperationException("Installation non sûre.");File.Move(pointer,CurrentFile,true);progress?.Report(100);return result;
    }
}
