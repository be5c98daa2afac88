/*
 * Copies an embedded assembly resource into a cache file named by its content hash, then decodes
 * that file as an AudioClip through a UnityWebRequest inside a coroutine. The callback runs only
 * when extraction, decoding and the non-empty check all succeed; every failure is logged and ends
 * the coroutine without calling it.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;

namespace SynoRio.Roles;

internal static class EmbeddedAudio
{
    internal static IEnumerator Load(string resourceName, string fileName, Action<AudioClip> onLoaded, AudioType type = AudioType.OGGVORBIS)
    {
        // Stays null when extraction throws. C# forbids yield return inside a try block that has a
        // catch, so extraction and loading are kept apart.
        string? cachedPath = null;
        try
        {
            using Stream stream = typeof(EmbeddedAudio).Assembly.GetManifestResourceStream(resourceName)
                                  ?? throw new InvalidOperationException("Missing embedded audio: " + resourceName);
            using MemoryStream memory = new MemoryStream();
            stream.CopyTo(memory);
            byte[] bytes = memory.ToArray();
            using SHA256 sha = SHA256.Create();
            // Hex digest with dashes removed, so changed resource bytes produce a new file name.
            string hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            string directory = Path.Combine(Paths.CachePath, "SyvoLor", "Audio");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, fileName + "-" + hash + Path.GetExtension(resourceName));
            // Rewritten when the file is missing or its size differs from the resource.
            if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length)
                File.WriteAllBytes(path, bytes);
            cachedPath = path;
        }
        catch (Exception e)
        {
            SynoRioPlugin.Logger.LogError($"Cannot extract audio '{fileName}': {e}");
        }

        if (cachedPath is null)
            yield break;

        using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(cachedPath).AbsoluteUri, type);
        yield return request.SendWebRequest();
        if (request.result != UnityWebRequest.Result.Success)
        {
            SynoRioPlugin.Logger.LogError($"Cannot decode audio '{fileName}': {request.error}");
            yield break;
        }

        AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
        // A clip with zero samples is rejected as a failed decode.
        if (clip == null || clip.samples == 0)
        {
            SynoRioPlugin.Logger.LogError($"The decoded audio '{fileName}' is empty.");
            yield break;
        }

        onLoaded(clip);
    }
}
