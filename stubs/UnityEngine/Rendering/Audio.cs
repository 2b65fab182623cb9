// Stand-in for UnityEngine's AudioSource and AudioClip: nothing is heard, but a source plays its clip for the clip's
// length (divided by the pitch, on the unscaled clock) unless it loops; Play, Stop and playOnAwake act on it.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private int _samples;
        private int _channels = 1;
        private int _frequency = 44100;

        public float length
        {
            get { return _frequency > 0 ? (float)_samples / _frequency : 0f; }
        }

        public int samples
        {
            get { return _samples; }
        }

        public int channels
        {
            get { return _channels; }
        }

        public int frequency
        {
            get { return _frequency; }
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip clip = new AudioClip();
            clip.name = name;
            clip._samples = Math.Max(0, lengthSamples);
            clip._channels = Math.Max(1, channels);
            clip._frequency = Math.Max(1, frequency);
            return clip;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        // Valid for the instance _stateFor only: a copied source starts afresh.
        private int _stateFor;
        private bool _playing;
        private float _startedAt;

        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;

        public bool isPlaying
        {
            get
            {
                Sync();
                return _playing;
            }
        }

        public void Play()
        {
            Sync();
            if (clip == null)
            {
                return;
            }
            _playing = true;
            _startedAt = Time.unscaledTime;
        }

        public void Stop()
        {
            Sync();
            _playing = false;
        }

        private void Sync()
        {
            int id = GetInstanceID();
            if (_stateFor != id)
            {
                _stateFor = id;
                _playing = playOnAwake && clip != null && isActiveAndEnabled;
                _startedAt = Time.unscaledTime;
            }
            if (_playing && !loop && clip != null && (Time.unscaledTime - _startedAt) * Math.Abs(pitch) >= clip.length)
            {
                _playing = false;
            }
        }
    }
}
