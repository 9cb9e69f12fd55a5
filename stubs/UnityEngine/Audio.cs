// Stand-in for Unity's audio: clips hold samples, a source tracks its play position by time; nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public class AudioClip : Object
    {
        float[] data; // interleaved, samples * channels

        AudioClip() { }

        public int channels { get; private set; }
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return (float)samples / frequency; } }
        public AudioDataLoadState loadState { get; set; } = AudioDataLoadState.Loaded; // the host sets Loading to stand for a background load

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("AudioClip.Create needs positive length, channels and frequency");
            var c = new AudioClip { channels = channels, samples = lengthSamples, frequency = frequency };
            c.name = name;
            c.data = new float[lengthSamples * channels];
            return c;
        }

        public bool LoadAudioData() { return true; }

        public bool SetData(float[] data, int offsetSamples) { return Copy(data, this.data, offsetSamples, true); }

        public bool GetData(float[] data, int offsetSamples) { return Copy(this.data, data, offsetSamples, false); }

        // Copies as much as fits between the clip (from offsetSamples on) and the caller's array.
        bool Copy(float[] from, float[] to, int offsetSamples, bool intoClip)
        {
            if (from == null || to == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int at = offsetSamples * channels;
            int n = Math.Min(intoClip ? from.Length : to.Length, data.Length - at);
            if (intoClip) Array.Copy(from, 0, to, at, n);
            else Array.Copy(from, at, to, 0, n);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        float startedAt = -1f; // unscaled time of sample 0 while playing, -1 when stopped
        int cue;               // where the next Play starts

        public void Play()
        {
            startedAt = clip != null ? Time.unscaledTime - (float)cue / clip.frequency : Time.unscaledTime;
            cue = 0;
        }

        public void Stop()
        {
            startedAt = -1f;
            cue = 0;
        }

        // A source on an inactive GameObject or disabled does not play.
        public bool isPlaying
        {
            get { return startedAt >= 0f && clip != null && Running && (loop || Time.unscaledTime - startedAt < clip.length); }
        }

        public int timeSamples
        {
            get
            {
                if (!isPlaying) return startedAt >= 0f ? 0 : cue;
                int s = (int)((Time.unscaledTime - startedAt) * clip.frequency);
                return s % clip.samples;
            }
            set
            {
                if (clip == null) return;
                int s = Math.Max(0, Math.Min(value, clip.samples - 1));
                if (startedAt >= 0f) startedAt = Time.unscaledTime - (float)s / clip.frequency;
                else cue = s;
            }
        }
    }

    public class AudioListener : Behaviour
    {
        public static bool pause;
    }
}
