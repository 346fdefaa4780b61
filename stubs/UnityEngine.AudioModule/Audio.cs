// Stand-in for Unity's audio module: clips keep their samples, sources keep their settings and
// what they were asked to play. Nothing is heard.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] values, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples * channels + values.Length > data.Length) return false;
            Array.Copy(values, 0, data, offsetSamples * channels, values.Length);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>The last clip played as a one-shot, so a run can see a sound was asked for.</summary>
        public AudioClip lastOneShot { get; private set; }
        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; }
        public void PlayOneShot(AudioClip shot, float volumeScale) { lastOneShot = shot; }
    }
}
