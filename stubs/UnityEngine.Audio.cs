// Stand-in for the Unity engine's audio (UnityEngine): clips keep their samples, sources keep their clip, volume
// and 3D settings and whether and when they play. Nothing is heard.
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(data, 0, _data, offsetSamples * channels, System.Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public bool playOnAwake = true;
        /// <summary>The game time at which the clip starts; NaN until Play or PlayDelayed.</summary>
        public float startTime { get; private set; } = float.NaN;

        public void Play() => startTime = Time.time;
        public void PlayDelayed(float delay) => startTime = Time.time + delay;
        public bool isPlaying => clip && Time.time >= startTime && Time.time < startTime + clip.length;
    }
}
