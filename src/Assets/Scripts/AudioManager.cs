/*
 * Keeps one audio object alive across scene loads, created lazily on the first Instance access,
 * with two AudioSources: a looping one for music and one for one-shot effects. Clips are loaded
 * from Resources on first request and remembered by name, misses (null) included, so a missing
 * clip isn't searched for again. Volume setters write through to their source and to PlayerPrefs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuataZo
{
    /// <summary>
    /// Music and sound effects, kept across scenes. Clips come from Resources/Audio/&lt;name&gt;;
    /// a clip that isn't there is skipped. Both volumes are remembered in PlayerPrefs.
    /// Access from anywhere with AudioManager.Instance.
    /// </summary>
    public class AudioManager : MonoBehaviour
    {
        private static AudioManager _instance;
        public static AudioManager Instance
        {
            get
            {
                // Unity's null test also treats a destroyed component as null, so a new object is
                // created in that case.
                if (_instance == null)
                {
                    var go = new GameObject("AudioManager");
                    _instance = go.AddComponent<AudioManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        AudioSource _music, _sfx;
        float _musicVolume, _sfxVolume;
        readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();

        void Awake()
        {
            // Awake runs during AddComponent, so both sources and stored volumes are ready before
            // Instance returns.
            _music = gameObject.AddComponent<AudioSource>();
            _music.loop = true;
            _sfx = gameObject.AddComponent<AudioSource>();
            _music.volume = _musicVolume = PlayerPrefs.GetFloat("music_volume", 0.5f);
            _sfx.volume = _sfxVolume = PlayerPrefs.GetFloat("sfx_volume", 0.8f);
        }

        public float musicVolume
        {
            get { return _musicVolume; }
            set
            {
                // An unchanged value skips the PlayerPrefs write.
                if (value == _musicVolume) return;
                _music.volume = _musicVolume = value;
                PlayerPrefs.SetFloat("music_volume", value);
            }
        }

        public float sfxVolume
        {
            get { return _sfxVolume; }
            set
            {
                if (value == _sfxVolume) return;
                _sfx.volume = _sfxVolume = value;
                PlayerPrefs.SetFloat("sfx_volume", value);
            }
        }

        /// <summary>One-shot sound effect ("gold", "menu", "sword" ...).</summary>
        public void PlaySfx(string id)
        {
            var clip = Clip(id);
            if (clip != null) _sfx.PlayOneShot(clip, 1f);
        }

        /// <summary>Loops a music track; the track already playing carries on uninterrupted.</summary>
        public void PlayMusic(string track)
        {
            var clip = Clip(track);
            // The same clip already playing isn't restarted; the same clip stopped is played
            // again.
            if (clip == null || (_music.clip == clip && _music.isPlaying)) return;
            _music.clip = clip;
            _music.Play();
        }

        AudioClip Clip(string name)
        {
            if (!_clips.TryGetValue(name, out var clip))
                _clips[name] = clip = Resources.Load<AudioClip>("Audio/" + name);
            return clip;
        }
    }
}
