// Stand-in for the Unity engine's audio module (AudioClip, AudioSource), written from the plugin's callers,
// which find it by name. Nothing is heard: a clip played is printed through the host.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>A clip of samples, holding what Create and SetData gave it.</summary>
    public sealed class AudioClip : Object
    {
        private int m_samples;
        private int m_channels;
        private int m_frequency;
        private float[] m_data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, m_samples = lengthSamples, m_channels = channels, m_frequency = frequency, m_data = new float[lengthSamples * channels] };
        }

        /// <summary>Copies the samples in from the offset; what does not fit is left out.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * m_channels;
            Array.Copy(data, 0, m_data, start, Math.Min(data.Length, m_data.Length - start));
            return true;
        }

        internal int samples
        {
            get { return m_samples; }
        }
    }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>Shown to the host as "sound NAME N samples at (x, y, z) volume V".</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            EngineHost.Print(string.Format(CultureInfo.InvariantCulture, "sound {0} {1} samples at ({2}, {3}, {4}) volume {5}",
                clip.name, clip.samples, position.x, position.y, position.z, volume));
        }
    }
}
