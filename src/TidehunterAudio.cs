/*
 * Plays embedded WAV sound effects as one-shot 3D sounds. PlayDelayed scales the caller's volume
 * by the config's master and channel settings and gets the clip through Load. It then spawns a
 * temporary object with an AudioSource, which is destroyed once the clip has finished. Load fills
 * the shared Clips cache, which every play checks first. Decode walks the RIFF chunks and turns
 * 16-bit PCM samples into a Unity AudioClip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TidehunterMod
{
    /// <summary>
    /// Plays the embedded WAV files (Tidehunter.Assets.sounds.*) as 3D sounds at a point. Each file is decoded
    /// once; a missing or unreadable one is logged once and stays silent.
    /// </summary>
    internal static class TidehunterAudio
    {
        internal enum Channel { Primary, Skill, Passive }

        /// <summary>
        /// A null value marks a failed file, so Load returns it without reading the resource again.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();

        internal static void Play(string file, Vector3 position, float volume, Channel channel)
            => PlayDelayed(file, position, 0f, volume, channel);

        /// <summary>
        /// The volume heard is the caller's times Audio.EffectVolume times the channel's own; it fades out
        /// linearly to nothing at Audio.MaxDistance.
        /// </summary>
        internal static void PlayDelayed(string file, Vector3 position, float delay, float volume, Channel channel)
        {
            TidehunterConfig cfg = TidehunterPlugin.Cfg;
            // Before the plug-in's config exists, calls are dropped.
            if (cfg == null) return;
            float channelVolume = channel == Channel.Primary ? cfg.SoundPrimaryVolume.Value
                : channel == Channel.Skill ? cfg.SoundSkillVolume.Value : cfg.SoundPassiveVolume.Value;
            // Example: volume 0.8, master 0.5 and channel 1 give 0.4; any product above 1 is
            // clamped to 1.
            float finalVolume = Mathf.Clamp01(volume * cfg.SoundVolume.Value * channelVolume);
            if (finalVolume <= 0f) return;
            AudioClip clip = Load(file);
            // Unity's bool test on the clip is false for null, so a cached failure stops here.
            if (!clip) return;

            var holder = new GameObject("TidehunterSound_" + file);
            holder.transform.position = position;
            var source = holder.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = clip;
            source.volume = finalVolume;
            source.spatialBlend = 1f;
            // With linear roll-off the sound is at full volume within 1 unit and silent at the
            // configured max distance.
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1f;
            source.maxDistance = cfg.SoundMaxDistance.Value;
            if (delay > 0f) source.PlayDelayed(delay);
            else source.Play();
            // The holder outlives the clip by a little, so the tail is not cut.
            UnityEngine.Object.Destroy(holder, delay + clip.length + 0.1f);
        }

        private static AudioClip Load(string file)
        {
            if (Clips.TryGetValue(file, out AudioClip cached)) return cached;
            AudioClip clip = null;
            try
            {
                byte[] bytes = TidehunterAssets.ReadResource("sounds." + file);
                if (bytes == null) TidehunterPlugin.Log.LogWarning("Tidehunter sound is missing: " + file);
                else clip = Decode(file, bytes);
            }
            catch (Exception error)
            {
                TidehunterPlugin.Log.LogWarning("Could not read Tidehunter sound " + file + ": " + error.Message);
            }
            Clips[file] = clip;
            return clip;
        }

        /// <summary>Reads a RIFF WAVE file of 16-bit PCM samples; anything else throws.</summary>
        private static AudioClip Decode(string file, byte[] bytes)
        {
            using (var reader = new BinaryReader(new MemoryStream(bytes)))
            {
                if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("not a RIFF file");
                reader.ReadInt32();
                if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("not a WAVE file");
                int channels = 0, rate = 0, bits = 0;
                // Chunks are read in file order until a data chunk returns a clip; reading past
                // the end throws, and Load catches and logs that.
                while (true)
                {
                    string chunk = new string(reader.ReadChars(4));
                    int size = reader.ReadInt32();
                    if (chunk == "fmt ")
                    {
                        // Format tag 1 is uncompressed PCM; the six skipped bytes are byte rate
                        // and block align, and any bytes past the 16-byte base fmt layout are
                        // skipped.
                        if (reader.ReadInt16() != 1) throw new InvalidDataException("not PCM");
                        channels = reader.ReadInt16();
                        rate = reader.ReadInt32();
                        reader.ReadBytes(6);
                        bits = reader.ReadInt16();
                        reader.ReadBytes(size - 16);
                    }
                    else if (chunk == "data")
                    {
                        // A data chunk that comes before any fmt chunk leaves bits at 0 and is
                        // rejected.
                        if (bits != 16 || channels <= 0) throw new InvalidDataException("not 16-bit PCM");
                        // Each sample takes two bytes: a 1000-byte chunk gives 500 interleaved
                        // samples, which are scaled by 1/32768 into Unity's -1 to 1 range.
                        var samples = new float[size / 2];
                        for (int i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
                        // The length is given in frames per channel, so 500 stereo samples make
                        // 250; stream false keeps all the data in memory.
                        AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(file), samples.Length / channels, channels, rate, false);
                        clip.SetData(samples, 0);
                        return clip;
                    }
                    else reader.ReadBytes(size + (size & 1));
                }
            }
        }
    }
}
