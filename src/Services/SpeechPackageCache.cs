/*
 * Caches a generated announcement package on disk so it can be replayed. The SHA-256 of the
 * serialized request names a folder under CacheRoot. SaveAsync writes one mp3 for each speech that
 * has audio, then package.json describing them. LoadAsync recomputes the hash and reads that
 * package.json, giving null when none exists, so any change to the request is a miss.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using NorriLix.Desktop.Cloud;
using NorriLix.Desktop.Domain;

namespace NorriLix.Desktop.Services;

/// <summary>
/// Keeps a generated announcement package on disk, one folder per request hash, so automation can
/// play it without the portal.
/// </summary>
public sealed class SpeechPackageCache
{
    private const string PackageFileName = "package.json";

    public SpeechPackageCache(string? cacheRoot = null)
    {
        CacheRoot = cacheRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorriLix", "speech-package-cache");
    }

    public string CacheRoot { get; }

    // Serializing the request writes the SpeechTypes list out item by item, so equal content hashes
    // alike even where record equality would compare the list by reference.
    public static string ComputeRequestHash(SpeechRequest request) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request))).ToLowerInvariant();

    public async Task<CachedSpeechPackage> SaveAsync(SpeechRequest request, IReadOnlyList<SpeechApiClient.GeneratedSpeech> speeches, CancellationToken cancellationToken = default)
    {
        var requestHash = ComputeRequestHash(request);
        // CreateDirectory does nothing when the folder exists, so saving the same request again
        // writes into the same folder.
        var folder = Directory.CreateDirectory(Path.Combine(CacheRoot, requestHash)).FullName;
        var cachedAt = DateTimeOffset.UtcNow;
        var announcements = new List<CachedAnnouncementAudio>();
        // Speeches with no audio are left out, so the package can hold fewer entries than
        // speeches.
        foreach (var speech in speeches.Where(speech => !string.IsNullOrEmpty(speech.AudioUrl)))
        {
            // The key includes the spoken content, so changed text gets a new file name.
            var cacheKey = ChecklistPlaybackService.ComputeCacheKey("announcements", speech.Type.ToString(), request.Language, request.VoiceGender, speech.Content);
            var audioFilePath = Path.Combine(folder, $"{cacheKey}.mp3");
            await File.WriteAllBytesAsync(audioFilePath, ChecklistPlaybackService.DecodeAudioBytes(speech.AudioUrl), cancellationToken);
            announcements.Add(new(speech.Type, speech.Title, speech.Content, audioFilePath, cachedAt, cacheKey));
        }

        var package = new CachedSpeechPackage(requestHash, requestHash, cachedAt, announcements);
        // package.json is written after every audio file, so a save that fails while writing audio
        // leaves no new package.json pointing at missing files.
        await using var stream = File.Create(Path.Combine(folder, PackageFileName));
        // Default serializer options are used here and in LoadAsync, so both sides agree on the
        // property names.
        await JsonSerializer.SerializeAsync(stream, package, cancellationToken: cancellationToken);
        return package;
    }

    public async Task<CachedSpeechPackage?> LoadAsync(SpeechRequest request, CancellationToken cancellationToken = default)
    {
        var packagePath = Path.Combine(CacheRoot, ComputeRequestHash(request), PackageFileName);
        if (!File.Exists(packagePath))
        {
            return null;
        }

        await using var stream = File.OpenRead(packagePath);
        return await JsonSerializer.DeserializeAsync<CachedSpeechPackage>(stream, cancellationToken: cancellationToken);
    }
}
