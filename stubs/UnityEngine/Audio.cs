// A plain stand-in for the Unity engine's audio: clips keep the samples they are given, sources
// keep their settings and play for the clip's length; nothing is heard.
using System;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    using UnityEngine.Audio;

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        private float[] _data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>The callback is read in blocks until the whole clip is filled, as a stream would be.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            var clip = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
            clip._data = new float[lengthSamples * channels];
            for (int at = 0; at < clip._data.Length; at += 4096)
            {
                var block = new float[Math.Min(4096, clip._data.Length - at)];
                pcmreadercallback?.Invoke(block);
                Array.Copy(block, 0, clip._data, at, block.Length);
            }
            return clip;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private bool _playing;
        private float _start;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>
        /// Derived from Time.time rather than from playback as in Unity: a 2 s clip at pitch 2
        /// stops counting after 1 s.
        /// </summary>
        public bool isPlaying => _playing && clip && (loop || Time.time - _start < clip.length / Mathf.Max(Mathf.Abs(pitch), 0.01f));

        /// <summary>
        /// Play starts even on a disabled source here; Unity refuses to play a disabled one.
        /// </summary>
        public void Play()
        {
            _playing = true;
            _start = Time.time;
        }

        public void Stop() => _playing = false;
    }
}
