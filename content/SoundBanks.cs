using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SolleviaContent
{
    /// <summary>
    /// Writes the game's XACT files to Content/Audio: Audio.xgs (categories, variables and RPC
    /// curves), Waves.xwb (an in-memory wave bank of 16-bit mono PCM) and Sounds.xsb (one simple
    /// cue per sound), in the layouts MonoGame's AudioEngine, WaveBank and SoundBank read. Every
    /// sound is a short synthesised placeholder.
    /// </summary>
    static class SoundBanks
    {
        const int SampleRate = 11025;
        const string WaveBankName = "Waves";

        // Categories: Global, Default (every cue but the music) and Music.
        const ushort DefaultCategory = 1;
        const ushort MusicCategory = 2;

        /// <summary>The XACT volume byte for 0 dB.</summary>
        const byte ZeroDecibels = 180;

        class CueData
        {
            public string Name;
            public float[] Wave;
            /// <summary>The wave repeats until the cue is stopped.</summary>
            public bool Loop;
            /// <summary>The "HitSpeed" variable scales the volume (bounce cues).</summary>
            public bool HitSpeed;
            public ushort Category = DefaultCategory;
        }

        /// <summary>
        /// Every cue the game plays. A cue name added here is all a new sound needs.
        /// </summary>
        static List<CueData> GetCues()
        {
            return new List<CueData>
            {
                Cue("Banana Explosion", Noise(0.6f, 0.9f)),
                new CueData { Name = "Banana Fuse", Wave = Hiss(0.5f), Loop = true },
                new CueData { Name = "Banana Land", Wave = Tone(120, 0.12f), HitSpeed = true },
                Cue("Banana Throw", Sweep(300, 600, 0.2f)),

                Cue("Blue Flag Captured", Notes(0.1f, 523, 659, 784)),
                Cue("Blue Flag Dropped", Notes(0.12f, 659, 523)),
                Cue("Blue Flag Returned", Notes(0.1f, 523, 523)),
                Cue("Blue Flag Taken", Notes(0.1f, 523, 659)),
                Cue("Red Flag Captured", Notes(0.1f, 392, 494, 587)),
                Cue("Red Flag Dropped", Notes(0.12f, 494, 392)),
                Cue("Red Flag Returned", Notes(0.1f, 392, 392)),
                Cue("Red Flag Taken", Notes(0.1f, 392, 494)),

                new CueData { Name = "CocoBounce", Wave = Tone(900, 0.08f), HitSpeed = true },
                Cue("Flashbang Fire", Noise(0.4f, 0.3f)),
                Cue("Katana Hit", Tone(1500, 0.2f)),
                Cue("Katana Swipe", Sweep(800, 200, 0.15f)),
                Cue("Machine Gun Fire", Noise(0.08f, 0.5f)),
                Cue("Machine Gun Reload", Notes(0.05f, 2000, 0, 0, 1800)),
                Cue("Machine Gun Reload2", Notes(0.05f, 1800, 0, 0, 2000)),
                Cue("Rocket Explode", Noise(0.8f, 0.95f)),
                Cue("Rocket Launcher Fire", Sweep(200, 80, 0.3f)),
                Cue("Rocket Launcher Load", Notes(0.05f, 1200, 0, 1200)),
                Cue("Shock Ball Explode", Sweep(1200, 300, 0.4f)),
                Cue("Shock Ball Fire", Sweep(400, 1200, 0.2f)),
                Cue("Shock Ball Hit Wall", Tone(600, 0.15f)),
                Cue("Shock Rifle Fire", Sweep(2000, 500, 0.2f)),
                Cue("Shock Rifle Reload", Sweep(300, 900, 0.3f)),
                Cue("Shotgun Fire", Noise(0.25f, 0.8f)),

                Cue("High Jump Pad", Sweep(200, 800, 0.3f)),
                Cue("Long Jump Pad", Sweep(200, 400, 0.3f)),
                Cue("Medium Jump Pad", Sweep(200, 600, 0.3f)),

                Cue("Menu Highlight", Tone(660, 0.05f)),
                new CueData { Name = "Menu Music", Wave = Notes(0.2f, 262, 330, 392, 330, 440, 392, 330, 294),
                    Loop = true, Category = MusicCategory },
                Cue("Menu Select", Tone(880, 0.08f)),

                Cue("Portal In", Sweep(300, 900, 0.3f)),
                new CueData { Name = "Portal Loop", Wave = Hum(110, 1.0f), Loop = true },
                Cue("Portal Out", Sweep(900, 300, 0.3f)),

                Cue("Tutorial Check", Notes(0.1f, 784, 1047)),
            };
        }

        public static void Build(string contentDir)
        {
            string dir = Path.Combine(contentDir, "Audio");
            Directory.CreateDirectory(dir);
            List<CueData> cues = GetCues();

            uint distanceCurve, hitSpeedCurve;
            WriteGlobalSettings(Path.Combine(dir, "Audio.xgs"), out distanceCurve, out hitSpeedCurve);
            WriteWaveBank(Path.Combine(dir, WaveBankName + ".xwb"), cues);
            WriteSoundBank(Path.Combine(dir, "Sounds.xsb"), cues, distanceCurve, hitSpeedCurve);
        }

        #region Files

        /// <summary>
        /// The cue variables Distance and OrientationAngle are the ones MonoGame's Cue.Apply3D sets;
        /// the curve on Distance fades 3D cues from 20 units out to -24 dB at 400 units.
        /// </summary>
        static void WriteGlobalSettings(string path, out uint distanceCurve, out uint hitSpeedCurve)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("XGSF"));
                w.Write((ushort)46);    // tool version
                w.Write((ushort)42);    // format version
                w.Write((ushort)0);     // CRC, unchecked
                w.Write(0L);            // last modified
                w.Write((byte)1);       // platform
                w.Write((ushort)3);     // categories
                w.Write((ushort)3);     // variables
                w.Write(0);
                w.Write((ushort)2);     // RPC curves
                w.Write((ushort)0);     // DSP presets
                w.Write((ushort)0);     // DSP parameters
                long offsets = w.BaseStream.Position;
                w.Write(new byte[11 * 4]);

                // Categories: instance limit (255 = none), fade in/out, instance behaviour,
                // parent, volume, flags (1 = background music, 2 = public).
                uint categories = Position(w);
                WriteCategory(w, 0xFFFF, 2);
                WriteCategory(w, 0, 2);
                WriteCategory(w, 0, 3);

                // Variables: flags (1 public, 2 read-only, 4 per cue, 8 reserved), initial, min, max.
                uint variables = Position(w);
                WriteVariable(w, 15, 0, float.MaxValue);
                WriteVariable(w, 15, 0, 180);
                WriteVariable(w, 5, 0, 100);

                // Curves: variable, point count, parameter (0 = volume in 1/100 dB), points.
                uint curves = Position(w);
                distanceCurve = Position(w);
                WriteVolumeCurve(w, 0, 20, 0, 400, -2400);
                hitSpeedCurve = Position(w);
                WriteVolumeCurve(w, 2, 5, -1200, 40, 0);

                uint categoryNames = Position(w);
                WriteNames(w, "Global", "Default", "Music");
                uint variableNames = Position(w);
                WriteNames(w, "Distance", "OrientationAngle", "HitSpeed");

                // Categories, variables, four unused, category names, variable names, curves, DSP.
                w.Seek((int)offsets, SeekOrigin.Begin);
                foreach (uint offset in new uint[] { categories, variables, 0, 0, 0, 0,
                    categoryNames, variableNames, curves, 0, 0 })
                    w.Write(offset);
            }
        }

        static void WriteCategory(BinaryWriter w, ushort parent, byte flags)
        {
            w.Write((byte)255);
            w.Write((ushort)0);
            w.Write((ushort)0);
            w.Write((byte)0);
            w.Write(parent);
            w.Write(ZeroDecibels);
            w.Write(flags);
        }

        static void WriteVariable(BinaryWriter w, byte flags, float min, float max)
        {
            w.Write(flags);
            w.Write(min);
            w.Write(min);
            w.Write(max);
        }

        static void WriteVolumeCurve(BinaryWriter w, ushort variable, float x1, float y1, float x2, float y2)
        {
            w.Write(variable);
            w.Write((byte)2);
            w.Write((ushort)0);
            w.Write(x1);
            w.Write(y1);
            w.Write((byte)0);
            w.Write(x2);
            w.Write(y2);
            w.Write((byte)0);
        }

        static void WriteNames(BinaryWriter w, params string[] names)
        {
            foreach (string name in names)
            {
                w.Write(Encoding.UTF8.GetBytes(name));
                w.Write((byte)0);
            }
        }

        /// <summary>
        /// Header (version 46, header version 44) with five segments: bank data, entry metadata,
        /// seek tables and entry names (both empty), and the wave data, one wave per cue in cue order.
        /// </summary>
        static void WriteWaveBank(string path, List<CueData> cues)
        {
            const int BankDataSize = 96;
            const int EntrySize = 24;

            List<byte[]> waves = new List<byte[]>();
            foreach (CueData cue in cues)
                waves.Add(ToPcm(cue.Wave));

            int metadata = 52 + BankDataSize;
            int data = metadata + cues.Count * EntrySize;
            int dataLength = 0;
            foreach (byte[] wave in waves)
                dataLength += Align4(wave.Length);

            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("WBND"));
                w.Write(46);
                w.Write(44);
                w.Write(52); w.Write(BankDataSize);
                w.Write(metadata); w.Write(cues.Count * EntrySize);
                w.Write(0); w.Write(0);
                w.Write(0); w.Write(0);
                w.Write(data); w.Write(dataLength);

                // Bank data: flags (0 = in memory), entry count, name, entry sizes, alignment,
                // compact format, build time.
                w.Write(0);
                w.Write(cues.Count);
                w.Write(FixedString(WaveBankName));
                w.Write(EntrySize);
                w.Write(0);
                w.Write(4);
                w.Write(0);
                w.Write(0L);

                // Entries: flags and duration (samples << 4), format, data offset and length,
                // loop start and length in samples. The format packs PCM (0), 1 channel, the
                // rate, a block align of 2 and 16 bits per sample.
                int format = (1 << 2) | (SampleRate << 5) | (2 << 23) | (1 << 31);
                int offset = 0;
                for (int i = 0; i < cues.Count; i++)
                {
                    int samples = waves[i].Length / 2;
                    w.Write(samples << 4);
                    w.Write(format);
                    w.Write(offset);
                    w.Write(waves[i].Length);
                    w.Write(0);
                    w.Write(cues[i].Loop ? samples : 0);
                    offset += Align4(waves[i].Length);
                }

                foreach (byte[] wave in waves)
                {
                    w.Write(wave);
                    w.Write(new byte[Align4(wave.Length) - wave.Length]);
                }
            }
        }

        /// <summary>
        /// Cue i plays wave i of the wave bank through a complex sound: one clip with one play-wave
        /// event (loop count 255 = forever), and the RPC curves by their offsets in the .xgs.
        /// </summary>
        static void WriteSoundBank(string path, List<CueData> cues, uint distanceCurve, uint hitSpeedCurve)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                MemoryStream names = new MemoryStream();
                foreach (CueData cue in cues)
                {
                    byte[] name = Encoding.UTF8.GetBytes(cue.Name);
                    names.Write(name, 0, name.Length);
                    names.WriteByte(0);
                }

                w.Write(Encoding.ASCII.GetBytes("SDBK"));
                w.Write((ushort)46);    // tool version
                w.Write((ushort)43);    // format version
                w.Write((ushort)0);     // CRC, unchecked
                w.Write(0L);            // last modified
                w.Write((byte)1);       // platform
                w.Write((ushort)cues.Count);    // simple cues
                w.Write((ushort)0);             // complex cues
                w.Write((ushort)0);
                w.Write((ushort)cues.Count);    // all cues
                w.Write((byte)1);               // wave banks
                w.Write((ushort)cues.Count);    // sounds
                w.Write((ushort)names.Length);
                w.Write((ushort)0);
                long offsets = w.BaseStream.Position;
                w.Write(new byte[10 * 4]);

                uint waveBankNames = Position(w);
                w.Write(FixedString(WaveBankName));
                uint cueNames = Position(w);
                w.Write(names.ToArray());

                // Simple cues: flags, sound offset (patched below).
                uint simpleCues = Position(w);
                foreach (CueData cue in cues)
                {
                    w.Write((byte)0);
                    w.Write(0u);
                }

                uint sounds = Position(w);
                for (int i = 0; i < cues.Count; i++)
                {
                    CueData cue = cues[i];
                    uint sound = Position(w);
                    List<uint> curves = new List<uint> { distanceCurve };
                    if (cue.HitSpeed)
                        curves.Add(hitSpeedCurve);

                    // Sound: flags (1 complex, 2 RPC curves), category, volume, pitch, priority,
                    // entry length, clip count, then the RPC block (length, count, curve offsets).
                    int length = 10 + 3 + 4 * curves.Count + 9 + 1 + 16;
                    w.Write((byte)3);
                    w.Write(cue.Category);
                    w.Write(ZeroDecibels);
                    w.Write((short)0);
                    w.Write((byte)0);
                    w.Write((ushort)length);
                    w.Write((byte)1);
                    w.Write((ushort)(3 + 4 * curves.Count));
                    w.Write((byte)curves.Count);
                    foreach (uint curve in curves)
                        w.Write(curve);

                    // Clip: volume, event table offset (right after the clip), filter, filter
                    // frequency.
                    w.Write(ZeroDecibels);
                    w.Write(Position(w) + 8);
                    w.Write((ushort)0);
                    w.Write((ushort)0);

                    // One play-wave event (type 1) at time 0: random offset, two unused bytes,
                    // track, wave bank, loop count, pan angle and arc.
                    w.Write((byte)1);
                    w.Write(1u);
                    w.Write((ushort)0);
                    w.Write((ushort)0);
                    w.Write((ushort)i);
                    w.Write((byte)0);
                    w.Write((byte)(cue.Loop ? 255 : 0));
                    w.Write((ushort)0);
                    w.Write((ushort)0);

                    long end = w.BaseStream.Position;
                    w.Seek((int)(simpleCues + i * 5 + 1), SeekOrigin.Begin);
                    w.Write(sound);
                    w.Seek((int)end, SeekOrigin.Begin);
                }

                // Simple cues, complex cues, cue names, unused, variations, transitions, wave
                // bank names, cue name hash table and values, sounds.
                w.Seek((int)offsets, SeekOrigin.Begin);
                foreach (uint offset in new uint[] { simpleCues, 0, cueNames, 0, 0, 0,
                    waveBankNames, 0, 0, sounds })
                    w.Write(offset);
            }
        }

        static uint Position(BinaryWriter w)
        {
            return (uint)w.BaseStream.Position;
        }

        static int Align4(int length)
        {
            return (length + 3) & ~3;
        }

        static byte[] FixedString(string s)
        {
            byte[] bytes = new byte[64];
            Encoding.ASCII.GetBytes(s, 0, s.Length, bytes, 0);
            return bytes;
        }

        static byte[] ToPcm(float[] wave)
        {
            byte[] pcm = new byte[wave.Length * 2];
            for (int i = 0; i < wave.Length; i++)
            {
                short s = (short)(Math.Clamp(wave[i], -1, 1) * 16000);
                pcm[2 * i] = (byte)s;
                pcm[2 * i + 1] = (byte)(s >> 8);
            }
            return pcm;
        }

        #endregion

        #region Placeholder sounds

        static CueData Cue(string name, float[] wave)
        {
            return new CueData { Name = name, Wave = wave };
        }

        /// <summary>Fades in over 5 ms and out to silence at the end.</summary>
        static float[] Envelope(float[] wave)
        {
            for (int i = 0; i < wave.Length; i++)
            {
                float left = 1 - (float)i / wave.Length;
                wave[i] *= Math.Min(1, i / (0.005f * SampleRate)) * left * left;
            }
            return wave;
        }

        static float[] Sweep(float fromHz, float toHz, float seconds)
        {
            float[] wave = new float[(int)(seconds * SampleRate)];
            double phase = 0;
            for (int i = 0; i < wave.Length; i++)
            {
                phase += 2 * Math.PI * (fromHz + (toHz - fromHz) * i / wave.Length) / SampleRate;
                wave[i] = (float)Math.Sin(phase);
            }
            return Envelope(wave);
        }

        static float[] Tone(float hz, float seconds)
        {
            return Sweep(hz, hz, seconds);
        }

        /// <summary>Notes of equal length; 0 is a rest.</summary>
        static float[] Notes(float seconds, params float[] hz)
        {
            List<float> wave = new List<float>();
            foreach (float note in hz)
                wave.AddRange(note > 0 ? Tone(note, seconds) : new float[(int)(seconds * SampleRate)]);
            return wave.ToArray();
        }

        /// <summary>Noise through a one-pole low-pass filter; smoothing near 1 makes a dull boom.</summary>
        static float[] Noise(float seconds, float smoothing)
        {
            Random random = new Random(1);
            float[] wave = new float[(int)(seconds * SampleRate)];
            float value = 0;
            for (int i = 0; i < wave.Length; i++)
            {
                value = smoothing * value + (1 - smoothing) * (float)(random.NextDouble() * 2 - 1);
                wave[i] = value / (1 - smoothing * 0.8f);
            }
            return Envelope(wave);
        }

        /// <summary>Steady quiet noise that loops without a seam.</summary>
        static float[] Hiss(float seconds)
        {
            Random random = new Random(2);
            float[] wave = new float[(int)(seconds * SampleRate)];
            for (int i = 0; i < wave.Length; i++)
                wave[i] = (float)(random.NextDouble() * 2 - 1) * 0.3f;
            return wave;
        }

        /// <summary>A steady chord of hz and 1.5 hz; whole cycles only, so it loops without a seam.</summary>
        static float[] Hum(float hz, float seconds)
        {
            float[] wave = new float[(int)(seconds * SampleRate)];
            for (int i = 0; i < wave.Length; i++)
            {
                double t = (double)i / SampleRate;
                wave[i] = (float)(0.4 * Math.Sin(2 * Math.PI * hz * t) + 0.3 * Math.Sin(3 * Math.PI * hz * t));
            }
            return wave;
        }

        #endregion
    }
}
