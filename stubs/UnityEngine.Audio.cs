// Stand-in for UnityEngine's audio: AudioClip (length, load state), AudioSource (play, pause,
// stop, a clock that runs while it plays) and the filters. Nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioReverbPreset { Off, Generic, Cave = 6 }

    public sealed class AudioClip : Object
    {
        public AudioClip(string name, float length, bool loaded = false)
        {
            this.name = name;
            this.length = length;
            loadState = loaded ? AudioDataLoadState.Loaded : AudioDataLoadState.Unloaded;
        }

        public float length { get; }
        public AudioDataLoadState loadState { get; private set; }

        // Loading finishes on the next frame, as an asynchronous load would.
        public bool LoadAudioData()
        {
            if (loadState != AudioDataLoadState.Unloaded) return true;
            loadState = AudioDataLoadState.Loading;
            PlayerLoop.NextFrame(() => loadState = AudioDataLoadState.Loaded);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float _time;
        private float _startedAt;
        private bool _playing;
        private float _pitch = 1f;
        private bool _loop;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get => _pitch; set { Settle(); _pitch = value; } }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public bool loop { get => _loop; set { Settle(); _loop = value; } }
        public bool playOnAwake { get; set; } = true;
        public AudioRolloffMode rolloffMode { get; set; }

        /// <summary>Playback position in seconds; it advances while the source plays.</summary>
        public float time
        {
            get { Settle(); return _time; }
            set { _time = value; _startedAt = Time.time; }
        }

        public bool isPlaying { get { Settle(); return _playing && clip != null; } }

        // A one-shot play stops, back at 0, once it reaches the clip's end; a new pitch or loop
        // counts from now, so it neither rewrites the time already played nor revives a play
        // that has ended.
        private void Settle()
        {
            if (!_playing || clip == null) return;
            float t = _time + (Time.time - _startedAt) * Mathf.Abs(_pitch);
            if (!_loop && t >= clip.length) { _playing = false; _time = 0f; return; }
            _time = _loop && clip.length > 0f ? t % clip.length : t;
            _startedAt = Time.time;
        }

        public void Play()
        {
            if (clip == null) return;
            _playing = true;
            _startedAt = Time.time;
            PlayCount++;
        }

        /// <summary>How often Play was called; a host reads it to tell what was heard.</summary>
        public int PlayCount { get; private set; }

        public void Pause()
        {
            _time = time;
            _playing = false;
        }

        public void Stop()
        {
            _playing = false;
            _time = 0f;
        }
    }

    public sealed class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel { get; set; } = 0.5f;
    }

    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; }
    }
}
