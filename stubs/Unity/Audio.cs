// Stand-in for the Unity engine (UnityEngine): plain working replacement for running the plug-in outside the game.
// Audio: clips that hold their samples (or read them through the streaming callbacks), sources that keep their
// settings and playing state. Nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1 }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        float[] m_Data;
        PCMReaderCallback m_Reader;
        PCMSetPositionCallback m_SetPosition;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null, null);

        /// <summary>A streamed clip keeps no samples: GetData seeks with pcmsetpositioncallback and reads with
        /// pcmreadercallback. A clip that is not streamed but has a reader is filled from it at once.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("AudioClip.Create: length, channels and frequency must be larger than 0.");
            var clip = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
            if (stream && pcmreadercallback != null) { clip.m_Reader = pcmreadercallback; clip.m_SetPosition = pcmsetpositioncallback; }
            else
            {
                clip.m_Data = new float[lengthSamples * channels];
                if (pcmreadercallback != null) { pcmsetpositioncallback?.Invoke(0); pcmreadercallback(clip.m_Data); }
            }
            return clip;
        }

        /// <summary>Writes interleaved samples starting at sample frame offsetSamples; false for a streamed clip.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (m_Data == null || data == null || offsetSamples < 0) return false;
            int start = offsetSamples * channels;
            int n = Math.Min(data.Length, m_Data.Length - start);
            if (n > 0) Array.Copy(data, 0, m_Data, start, n);
            return true;
        }

        /// <summary>Reads interleaved samples from sample frame offsetSamples; a streamed clip asks its callbacks.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0) return false;
            if (m_Reader != null)
            {
                m_SetPosition?.Invoke(offsetSamples);
                m_Reader(data);
                return true;
            }
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = start + i < m_Data.Length ? m_Data[start + i] : 0f;
            return true;
        }
    }

    /// <summary>Keeps its settings; Play sets isPlaying until Stop or Pause. playOnAwake starts the clip when the
    /// source becomes active and enabled, and disabling it stops it, as in Unity.</summary>
    public sealed class AudioSource : Behaviour
    {
        bool m_Live, m_Paused;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float time { get; set; }
        public bool isPlaying { get; private set; }

        public void Play() { if (clip == null) return; isPlaying = true; m_Paused = false; }
        public void Stop() { isPlaying = false; m_Paused = false; time = 0f; }
        public void Pause() { if (isPlaying) { isPlaying = false; m_Paused = true; } }
        public void UnPause() { if (m_Paused) { isPlaying = true; m_Paused = false; } }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null) StubLastOneShot = clip; }
        /// <summary>Host-program view: the clip of the latest PlayOneShot on this source (nothing is heard).</summary>
        public AudioClip StubLastOneShot { get; private set; }

        /// <summary>Plays the clip from a temporary object at the position, destroyed after the clip's length.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Object.Destroy(go, clip.length);
        }

        internal override void RefreshLife()
        {
            bool live = !m_Destroyed && isActiveAndEnabled;
            if (live && !m_Live && playOnAwake && clip != null) Play();
            if (!live && m_Live) Stop();
            m_Live = live;
        }

        internal override void ResetForClone() { m_Live = false; isPlaying = false; m_Paused = false; }
    }
}
