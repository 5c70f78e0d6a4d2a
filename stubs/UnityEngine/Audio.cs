/*
 * Stand-in for the engine's audio, not the engine: a clip holds real sample data that can be read
 * and written, and a source keeps its settings and whether and after what delay it was told to
 * play. Nothing is mixed or heard.
 */
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        public float length => samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        /// <summary>
        /// Copies interleaved samples from offsetSamples on into data; false when they don't fit.
        /// </summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (!Fits(data, offsetSamples))
            {
                return false;
            }

            Array.Copy(this.data, offsetSamples * channels, data, 0, data.Length);
            return true;
        }

        /// <summary>
        /// Writes interleaved samples from offsetSamples on; false when they don't fit.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (!Fits(data, offsetSamples))
            {
                return false;
            }

            Array.Copy(data, 0, this.data, offsetSamples * channels, data.Length);
            return true;
        }

        private bool Fits(float[] data, int offsetSamples) =>
            offsetSamples >= 0 && offsetSamples * channels + data.Length <= this.data.Length;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        public bool isPlaying { get; private set; }

        /// <summary>
        /// The delay in seconds given to the last PlayDelayed.
        /// </summary>
        public float delay { get; private set; }

        public void PlayDelayed(float delay)
        {
            this.delay = delay;
            isPlaying = true;
        }

        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
