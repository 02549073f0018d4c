/*
 * Turns WAV files on disk into Unity AudioClips and keeps one clip per path. LoadWavFromModFolder
 * builds a cache key and finds the plugin folder, trying the assembly location, then the BepInEx
 * plugin info, then a CozyRoom folder under the plugins path. It falls back to the path as given,
 * reads the bytes and passes them to ParseWav. ParseWav checks the RIFF/WAVE tags, walks the
 * chunks for format fields and the data chunk, and converts 16-bit samples to floats. A failure
 * returns null, logged when a logger exists.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CozyRoom
{
    /// <summary>
    /// Loads WAV files at runtime directly from BepInEx/plugins/CozyRoom or relative to the DLL path.
    /// </summary>
    public static class RuntimeAudio
    {
        /// <summary>
        /// Keys compare case-insensitively, so "Music/A.wav" and "music/a.wav" share one clip.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> clipCache = new Dictionary<string, AudioClip>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loads a WAV file from disk relative to the mod folder and converts it to a Unity AudioClip.
        /// </summary>
        public static AudioClip LoadWavFromModFolder(string relativePath)
        {
            try
            {
                if (string.IsNullOrEmpty(relativePath))
                {
                    return null;
                }

                // Backslashes become slashes, so "sfx\a.wav" and "sfx/a.wav" map to the same cache
                // entry.
                string cacheKey = relativePath.Replace('\\', '/');
                // A destroyed clip compares equal to null in Unity, so it is reloaded from disk,
                // not returned.
                if (clipCache.TryGetValue(cacheKey, out AudioClip cachedClip) && cachedClip != null)
                {
                    return cachedClip;
                }

                // Try to find the mod folder
                string assemblyLocation = null;
                try
                {
                    string py = typeof(CozyRoomPlugin).Assembly.Location;
                    if (!string.IsNullOrEmpty(py))
                    {
                        assemblyLocation = Path.GetDirectoryName(py);
                    }
                }
                catch { }

                if (string.IsNullOrEmpty(assemblyLocation) && CozyRoomPlugin.Instance != null && CozyRoomPlugin.Instance.Info != null)
                {
                    assemblyLocation = Path.GetDirectoryName(CozyRoomPlugin.Instance.Info.Location);
                }

                if (string.IsNullOrEmpty(assemblyLocation))
                {
                    assemblyLocation = Path.Combine(BepInEx.Paths.PluginPath, "CozyRoom");
                }

                // Resolve path
                string fullPath = Path.Combine(assemblyLocation, relativePath);
                // Path.Combine returns a rooted relativePath unchanged, so the fallback mainly
                // covers paths relative to the working directory.
                if (!File.Exists(fullPath))
                {
                    // Try absolute path directly
                    if (File.Exists(relativePath))
                    {
                        fullPath = Path.GetFullPath(relativePath);
                    }
                    else
                    {
                        if (CozyRoomPlugin.Log != null)
                        {
                            CozyRoomPlugin.Log.LogWarning($"[CozyRoom] WAV not found: {fullPath}");
                        }
                        return null;
                    }
                }

                // Read bytes
                byte[] data = File.ReadAllBytes(fullPath);
                // The clip is named after the file name without its extension.
                AudioClip clip = ParseWav(data, Path.GetFileNameWithoutExtension(relativePath));
                if (clip != null)
                {
                    // Only parsed clips are cached, so a file that fails to parse is read again on
                    // every call.
                    clipCache[cacheKey] = clip;
                }
                else
                {
                    if (CozyRoomPlugin.Log != null)
                    {
                        CozyRoomPlugin.Log.LogWarning($"[CozyRoom] Failed to parse WAV: {fullPath}");
                    }
                }
                return clip;
            }
            catch (System.Exception ex)
            {
                if (CozyRoomPlugin.Log != null)
                {
                    CozyRoomPlugin.Log.LogError($"[CozyRoom] WAV load error ({relativePath}): {ex}");
                }
                return null;
            }
        }

        /// <summary>
        /// Parses standard PCM WAV bytes into a Unity AudioClip.
        /// </summary>
        private static AudioClip ParseWav(byte[] data, string clipName)
        {
            // 44 bytes is the size of a minimal canonical header, RIFF plus fmt plus data headers.
            if (data == null || data.Length < 44)
            {
                return null;
            }

            // Verify RIFF header
            if (data[0] != 'R' || data[1] != 'I' || data[2] != 'F' || data[3] != 'F')
            {
                return null;
            }

            // Verify WAVE format
            if (data[8] != 'W' || data[9] != 'A' || data[10] != 'V' || data[11] != 'E')
            {
                return null;
            }

            // Offset 12 skips the "RIFF" tag, the 4-byte size and the "WAVE" tag.
            int index = 12;
            // Defaults apply when no fmt chunk precedes data: one channel, 22050 Hz, 16 bits.
            ushort audioFormat = 1;
            int sampleRate = 22050;
            ushort bitsPerSample = 16;
            int dataOffset = -1;
            int dataLength = 0;

            // Scan chunks
            while (index + 8 <= data.Length)
            {
                string chunkId = System.Text.Encoding.ASCII.GetString(data, index, 4);
                int chunkSize = System.BitConverter.ToInt32(data, index + 4);

                if (chunkId == "fmt ")
                {
                    if (chunkSize >= 16)
                    {
                        // Chunk offset 10 is the channel count in the standard WAV layout;
                        // audioFormat is later used as the channel count.
                        audioFormat = System.BitConverter.ToUInt16(data, index + 10);
                        sampleRate = System.BitConverter.ToInt32(data, index + 12);
                        bitsPerSample = System.BitConverter.ToUInt16(data, index + 22);
                    }
                }
                else if (chunkId == "data")
                {
                    dataOffset = index + 8;
                    // Clamping to the bytes present lets a truncated file play what it holds.
                    dataLength = System.Math.Min(chunkSize, data.Length - dataOffset);
                    break;
                }

                // Odd-sized chunks carry a pad byte: a 5-byte chunk advances 8 + 5 + 1 = 14.
                index += 8 + chunkSize + (chunkSize % 2);
            }

            // Only 16-bit samples are accepted; other depths return null.
            if (dataOffset < 0 || bitsPerSample != 16)
            {
                return null;
            }

            int bytesPerSample = 2;
            // The count is frames per channel: 8000 stereo bytes give 8000 / (2 * 2) = 2000
            // frames.
            int sampleCount = dataLength / (bytesPerSample * audioFormat);
            if (sampleCount <= 0)
            {
                return null;
            }

            // The interleaved buffer holds frames times channels, so any trailing odd byte is
            // dropped.
            float[] samples = new float[sampleCount * audioFormat];
            for (int i = 0; i < samples.Length; i++)
            {
                short pcm = System.BitConverter.ToInt16(data, dataOffset + (i * bytesPerSample));
                // Dividing by 32768 maps -32768..32767 onto -1..just under 1.
                samples[i] = Mathf.Clamp(pcm / 32768f, -1f, 1f);
            }

            // Passing false for stream creates a fully loaded clip, filled by SetData from offset
            // 0.
            AudioClip clip = AudioClip.Create(clipName, sampleCount, audioFormat, sampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
