// Stand-in for the Unity engine's audio module: AudioClip holds samples, AudioSource prints what it plays.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying { get; private set; }

        internal override void OnEnabledChanged(bool on)
        {
            if (on && playOnAwake && clip != null) Play();
        }
        /// <summary>
        /// Only the clip's name goes to the console, and isPlaying then stays true until Stop,
        /// while in Unity it turns false once a non-looping clip ends.
        /// </summary>
        public void Play()
        {
            isPlaying = clip != null;
            if (clip != null) Console.WriteLine("[audio] " + clip.name);
        }
        /// <summary>
        /// The delay is ignored, while Unity waits that many samples before starting.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip != null) Console.WriteLine("[audio] " + clip.name);
        }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (clip != null) Console.WriteLine("[audio] " + clip.name);
        }
    }
}
