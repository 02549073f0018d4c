/*
 * Keeps one looping turntable audio source per player object and a shared, static playlist of
 * unlocked track ids that every instance indexes with its own currentTrackIndex. Track ids map to
 * display labels and to wav files in a Sounds folder beside the plugin assembly; clips load on
 * first play and are cached per instance. On a guest, the power, next and resume calls only send a
 * request code to CozyMusicMultiplayer; on other peers they change local playback and then call
 * NotifyChanged. Each LateUpdate mutes the source unless listener and turntable are on the same
 * side of the room boundary.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace CozyRoom
{
    public class CozyMusicPlayer : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Last awakened player; LateUpdate reclaims it when it is null, and OnDestroy clears it
        /// only if it still points at the destroyed object.
        /// </summary>
        public static CozyMusicPlayer Instance;
        public UnityEngine.AudioSource audioSource;
        public bool isPowerOn = false;
        /// <summary>
        /// Index into the static TrackIDs list; it can fall out of range, so readers check bounds
        /// or clamp before use.
        /// </summary>
        public int currentTrackIndex = 0;

        /// <summary>
        /// Unlocked track ids in unlock order, shared by every player; UnlockTrack adds only known
        /// ids and never duplicates.
        /// </summary>
        public static readonly System.Collections.Generic.List<string> TrackIDs = new System.Collections.Generic.List<string>();

        public static readonly System.Collections.Generic.Dictionary<string, string> TrackNames = new System.Collections.Generic.Dictionary<string, string>
        {
            { "track_a_thousand_years", "Music 1" },
            { "track_still_love", "Music 2" },
            { "track_island_starlight_lighthouse", "Music 3" },
            { "track_uwa_temperate", "Music 4" },
            { "track_home", "Music 5" },
            { "track_home_music_box", "Music 6" },
            { "track_snowdin_town", "Music 7" },
            { "track_shop", "Music 8" },
            { "track_undertale", "Music 9" },
            { "track_quiet_water", "Music 10" }
        };

        /// <summary>
        /// Same keys as TrackNames; values are file names looked up under the Sounds folder next to
        /// the plugin assembly.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string> MusicFiles = new System.Collections.Generic.Dictionary<string, string>
        {
            { "track_a_thousand_years", "music_1.wav" },
            { "track_still_love", "music_2.wav" },
            { "track_island_starlight_lighthouse", "music_3.wav" },
            { "track_uwa_temperate", "music_4.wav" },
            { "track_home", "music_5.wav" },
            { "track_home_music_box", "music_6.wav" },
            { "track_snowdin_town", "music_7.wav" },
            { "track_shop", "music_8.wav" },
            { "track_undertale", "music_9.wav" },
            { "track_quiet_water", "music_10.wav" }
        };

        static ConfigEntry<float> volumeConfig;

        /// <summary>
        /// Falls back to 0.56 before Configure binds the entry, and clamps to 0..1 even if the
        /// config file holds a larger value.
        /// </summary>
        public static float Volume => Mathf.Clamp01(volumeConfig == null ? 0.56f : volumeConfig.Value);

        /// <summary>
        /// The language init runs on every call, but the volume entry is bound only once: later
        /// calls return early because volumeConfig is already set.
        /// </summary>
        public static void Configure(ConfigFile config)
        {
            CozyRoomPlugin.Log?.LogWarning("[CozyRoom] build 2.4.219 loaded");
            CozyRoomRuntime.CzState.CzLangInit(config);
            if (config == null || volumeConfig != null) return;
            volumeConfig = config.Bind("Music", "TurntableVolume", 0.56f, new ConfigDescription("Local turntable playback volume (0-1).", new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// Changes smaller than 0.001 are ignored; otherwise the value is saved to config and
        /// pushed to every live player's source.
        /// </summary>
        public static void SetVolume(float value)
        {
            value = Mathf.Clamp01(value);
            if (Mathf.Abs(Volume - value) < 0.001f) return;
            if (volumeConfig != null) volumeConfig.Value = value;
            foreach (CozyMusicPlayer player in UnityEngine.Object.FindObjectsOfType<CozyMusicPlayer>())
            {
                if (player != null && player.audioSource != null) player.audioSource.volume = value;
            }
        }

        /// <summary>
        /// Per-instance cache filled by LoadTrackClip; only non-null clips are stored.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, AudioClip> clips = new System.Collections.Generic.Dictionary<string, AudioClip>();

        /// <summary>
        /// Checks only that the mapped wav file exists; ids without a file mapping return false.
        /// </summary>
        public static bool IsTrackAudioAvailable(string id)
        {
            string fileName;
            if (!MusicFiles.TryGetValue(id, out fileName)) return false;
            string dir = Path.GetDirectoryName(typeof(CozyMusicPlayer).Assembly.Location);
            return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "Sounds", fileName));
        }


        internal string CurrentTrackId => currentTrackIndex < 0 || currentTrackIndex >= TrackIDs.Count ? null : TrackIDs[currentTrackIndex];

        private void Awake()
        {
            Instance = this;

            // Reuses an existing AudioSource if one is attached, so the settings below apply to it
            // too.
            audioSource = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.loop = true;
            // Mostly 3D: linear falloff from full volume at 4 units to silence at 32 units.
            audioSource.spatialBlend = 0.7f;
            audioSource.minDistance = 4f;
            audioSource.maxDistance = 32f;
            audioSource.rolloffMode = AudioRolloffMode.Linear;
            audioSource.volume = Volume;
        }

        private void LateUpdate()
        {
            CozyRoomRuntime.CzState.CzTurntableSpin(this);
            if (Instance == null) Instance = this;

            if (audioSource == null) return;

            GameNetworkManager manager = GameNetworkManager.Instance;
            // With no local player yet, nothing should be heard, so the source stays muted.
            if (manager == null || manager.localPlayerController == null)
            {
                audioSource.mute = true;
                return;
            }

            bool listenerInside = CozyInteriorIsolation.IsListenerInsideRoom();
            bool speakerInside = IsTurntableInsideRoom();
            // Mute when exactly one of the two is inside: listener inside and turntable outside
            // gives true != false, so muted; both inside gives unmuted.
            bool shouldMute = listenerInside != speakerInside;
            // Writing mute only on change avoids touching the source every frame.
            if (audioSource.mute != shouldMute) audioSource.mute = shouldMute;
        }

        /// <summary>
        /// Tests the turntable position in the active room's local space; without an active room it
        /// falls back to the world-space bounds check.
        /// </summary>
        bool IsTurntableInsideRoom()
        {
            GameObject active = CozyRoomPlugin.ActiveRoomInstance;
            if (active != null && active.activeInHierarchy)
            {
                Vector3 local = active.transform.InverseTransformPoint(transform.position);
                // Room-local box: x from -11 to 15, y from -2 to 12, z from -7 to 27, edges
                // included.
                return local.x >= -11f && local.x <= 15f &&
                       local.y >= -2f && local.y <= 12f &&
                       local.z >= -7f && local.z <= 27f;
            }
            return ScrapProtectionPatches.IsInCozyRoomBounds(transform.position);
        }

        private void Start()
        {
            CozyComputerManager.RestorePurchasedMusic();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// networkState true means the call applies a state received from the network, so the guest
        /// redirect and the change broadcast are skipped.
        /// </summary>
        public void StopPlayback(bool networkState = false)
        {
            if (!networkState && CozyMusicMultiplayer.IsGuest)
            {
                // A guest only asks the host to stop, and only if it believes playback is on.
                if (isPowerOn) CozyMusicMultiplayer.RequestAction(0);
                return;
            }
            isPowerOn = false;
            if (audioSource != null) audioSource.Stop();
            if (!networkState) CozyMusicMultiplayer.NotifyChanged();
        }

        /// <summary>
        /// Returns whether playback is on afterward; on a guest it sends request 2 and
        /// optimistically returns true.
        /// </summary>
        public bool ResumePlayback()
        {
            if (CozyMusicMultiplayer.IsGuest)
            {
                CozyMusicMultiplayer.RequestAction(2);
                return true;
            }
            if (audioSource == null || TrackIDs.Count == 0) return false;

            // Pulls a stale index back into range, e.g. index 5 with 3 unlocked tracks becomes 2.
            currentTrackIndex = Mathf.Clamp(currentTrackIndex, 0, TrackIDs.Count - 1);
            // If a clip is already assigned and the current track is still unlocked, it just plays
            // that clip again without reloading.
            if (audioSource.clip != null && CozyComputerManager.HasUnlocked(TrackIDs[currentTrackIndex]))
            {
                audioSource.Play();
                isPowerOn = true;
            }
            else
            {
                PlayTrack(currentTrackIndex);
                // Power counts as on only if PlayTrack really assigned a clip and started it.
                isPowerOn = audioSource.clip != null && audioSource.isPlaying;
            }
            CozyMusicMultiplayer.NotifyChanged();
            return isPowerOn;
        }

        /// <summary>
        /// The host side either stops or resumes, and shows a HUD tip matching the outcome.
        /// </summary>
        public void TogglePower(PlayerControllerB player)
        {
            if (CozyMusicMultiplayer.IsGuest)
            {
                CozyMusicMultiplayer.RequestAction(0);
                return;
            }
            if (isPowerOn)
            {
                StopPlayback();
                CozyHudTip.Show("턴테이블", "재생 중지", false, false, "LC_Tip1");
            }
            else if (ResumePlayback())
            {
                CozyHudTip.Show("턴테이블 재생", GetCurrentTrackName(), false, false, "LC_Tip1");
            }
            // With a song bought, a failed start has already shown PlayTrack's missing-file tip.
            else if (TrackIDs.Count == 0)
            {
                CozyHudTip.Show("턴테이블", "노래를 구매하고 턴테이블을 배치하세요.", false, false, "LC_Tip1");
            }
        }

        public static void UnlockTrack(string id, string name)
        {
            if (!TrackNames.ContainsKey(id)) return;
            if (!TrackIDs.Contains(id)) TrackIDs.Add(id);
        }

        /// <summary>
        /// Guests send request 1; the host wraps around the playlist, e.g. index 2 of 3 tracks
        /// becomes 0.
        /// </summary>
        public void NextTrack(bool notifyHUD = true)
        {
            if (CozyMusicMultiplayer.IsGuest)
            {
                CozyMusicMultiplayer.RequestAction(1);
                return;
            }
            if (TrackIDs.Count == 0)
            {
                CozyHudTip.Show("턴테이블", "구매한 노래가 없습니다.", false, false, "LC_Tip1");
                return;
            }

            // PlayTrack에서 현재 트랙을 다시 재사용하지 않도록 먼저 다음 인덱스를 바꾼다.
            currentTrackIndex = (currentTrackIndex + 1) % TrackIDs.Count;
            isPowerOn = true;
            PlayTrack(currentTrackIndex);

            if (notifyHUD)
            {
                CozyHudTip.Show("다음 노래", GetCurrentTrackName(), false, false, "LC_Tip1");
            }
        }

        /// <summary>
        /// Adds the purchased id to the playlist if needed and plays it; the result reports whether
        /// the source holds a clip afterward.
        /// </summary>
        public bool PlayPurchasedTrack(string id)
        {
            if (!CozyComputerManager.HasUnlocked(id) || !TrackNames.ContainsKey(id)) return false;
            UnlockTrack(id, TrackNames[id]);
            isPowerOn = true;
            PlayTrack(TrackIDs.IndexOf(id));
            return audioSource != null && audioSource.clip != null;
        }

        /// <summary>
        /// Out-of-range indexes, a missing source or a locked track return silently; a missing file
        /// shows a tip instead.
        /// </summary>
        public void PlayTrack(int index)
        {
            if (index < 0 || index >= TrackIDs.Count || audioSource == null) return;

            string id = TrackIDs[index];
            if (!CozyComputerManager.HasUnlocked(id)) return;
            AudioClip clip = LoadTrackClip(id);
            if (clip == null)
            {
                CozyHudTip.Show("턴테이블", "음악 파일을 찾을 수 없습니다: " + GetCurrentTrackName(), false, false, "LC_Tip1");
                return;
            }

            // The index is committed only after a clip is found.
            currentTrackIndex = index;

            audioSource.Stop();
            audioSource.clip = clip;
            // Restarts the clip from the beginning and keeps it looping.
            audioSource.time = 0f;
            audioSource.loop = true;
            audioSource.Play();
            CozyMusicMultiplayer.NotifyChanged();
        }


        /// <summary>
        /// Tries the runtime WAV stream loader with an absolute path first, then the mod-folder
        /// loader with a relative path; a failed load is not cached, so the next call tries again.
        /// </summary>
        AudioClip LoadTrackClip(string id)
        {
            AudioClip clip;
            if (clips.TryGetValue(id, out clip) && clip != null) return clip;
            string fileName;
            if (!MusicFiles.TryGetValue(id, out fileName)) return null;
            string path = Path.Combine(Path.GetDirectoryName(typeof(CozyRoomPlugin).Assembly.Location), "Sounds", fileName);
            clip = (AudioClip)CozyRoomRuntime.CzState.CzWavStream(path, id);
            if (clip == null) clip = RuntimeAudio.LoadWavFromModFolder(Path.Combine("Sounds", fileName));
            if (clip != null) clips[id] = clip;
            return clip;
        }

        /// <summary>
        /// Returns placeholder text when the index is out of range, and the raw id when it has no
        /// display label.
        /// </summary>
        public string GetCurrentTrackName()
        {
            if (currentTrackIndex < 0 || currentTrackIndex >= TrackIDs.Count)
            {
                return "구매한 노래 없음";
            }

            string id = TrackIDs[currentTrackIndex];
            string name;
            if (TrackNames.TryGetValue(id, out name))
            {
                return name;
            }

            return id;
        }
    }
}
