// Stand-in for Unity's audio module (UnityEngine.AudioModule): clips hold their samples, sources hold
// their settings and keep the play position in game time (Time.time, sped up by pitch), so isPlaying is
// true from Play until Stop, until the clip has run out (unless looping) or until the source is disabled.
// Filters and mixer groups only hold their values; no sound is made.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    /// <summary>Interleaved samples; length = samples / frequency.</summary>
    public class AudioClip : Object
    {
        float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        internal override Object CopyAsset()
        {
            var c = (AudioClip)MemberwiseCloneObject();
            c.data = (float[])data.Clone();
            return c;
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[(long)lengthSamples * channels],
            };
        }

        /// <summary>Writes interleaved samples starting at the sample frame offsetSamples; what does not
        /// fit is dropped.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentException("offsetSamples is out of range");
            long start = (long)offsetSamples * channels;
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }

        /// <summary>Reads interleaved samples starting at the sample frame offsetSamples.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            long start = (long)offsetSamples * channels;
            Array.Copy(this.data, start, data, 0, Math.Min(data.Length, this.data.Length - start));
            return true;
        }

    }

    public class AudioSource : Behaviour
    {
        float vol = 1f, pitchValue = 1f;
        bool playing;
        float startedAt, startOffset;

        public AudioClip clip;
        public bool loop;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        public float volume { get => vol; set => vol = Mathf.Clamp01(value); }

        public float pitch
        {
            get => pitchValue;
            set
            {
                // The position so far is kept, so a pitch change only speeds up what is still to play.
                startOffset = Position;
                startedAt = Time.time;
                pitchValue = Mathf.Clamp(value, -3f, 3f);
            }
        }

        float Position => playing ? startOffset + (Time.time - startedAt) * Math.Abs(pitchValue) : startOffset;

        /// <summary>Playback position in seconds within the clip.</summary>
        public float time
        {
            get
            {
                float len = clip != null ? clip.length : 0f;
                if (len <= 0f) return 0f;
                float p = Position;
                return loop ? Mathf.Repeat(p, len) : Mathf.Min(p, len);
            }
            set
            {
                startOffset = Mathf.Max(0f, value);
                startedAt = Time.time;
            }
        }

        public bool isPlaying =>
            playing && clip != null && isActiveAndEnabled && (loop || Position < clip.length);

        /// <summary>Plays the clip from the start; without a clip nothing plays.</summary>
        public void Play()
        {
            if (clip == null) return;
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            playing = true;
            startedAt = Time.time;
            startOffset = 0f;
        }

        public void Stop()
        {
            playing = false;
            startOffset = 0f;
        }

        void OnDisable() => Stop();
    }

    public class AudioListener : Behaviour { }

    public class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
        public float highpassResonanceQ = 1f;
    }

    public class AudioLowPassFilter : Behaviour { }

    public class AudioEchoFilter : Behaviour
    {
        public float delay = 500f;
        public float decayRatio = 0.5f;
        public float dryMix = 1f;
        public float wetMix = 1f;
    }

    public class AudioChorusFilter : Behaviour
    {
        public float dryMix = 0.5f;
        public float wetMix1 = 0.5f, wetMix2 = 0.5f, wetMix3 = 0.5f;
        public float delay = 40f;
        public float rate = 0.8f;
        public float depth = 0.03f;
    }

    public class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel = 0.5f;
    }

    public class AudioReverbFilter : Behaviour { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
