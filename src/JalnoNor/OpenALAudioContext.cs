/*
 * Loads uncompressed PCM WAVE data into OpenAL and plays it. The private constructor, reached
 * through Create, opens the audio device and makes one context current. Open builds a
 * WaveAudioSource, which asks the context for a source ID and a buffer ID, walks the RIFF chunks,
 * uploads the samples and attaches the buffer to the source. Play, Pause, Rewind and Stop on a
 * source call back into the context with its IDs. Dispose frees that source and buffer and then
 * the device, the context and both API objects.
 */
using Silk.NET.OpenAL;
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace JalnoNor
{
    public class OpenALAudioContext
    {
        private unsafe Silk.NET.OpenAL.Context* context;
        private unsafe Device* device;
        private AL al;
        private ALContext alc;

        /// <summary>
        /// Throws only when no device opens. The context is made current before any other AL call
        /// because AL calls act on the current context.
        /// </summary>
        private unsafe OpenALAudioContext() 
        {
            alc = ALContext.GetApi(false);
            al = AL.GetApi(false);
            device = alc.OpenDevice("");
            if (device == null)
            {
                throw new Exception("Could not create device");
            }
            context = alc.CreateContext(device, null);
            alc.MakeContextCurrent(context);
            // Reading the AL error flag resets it, so a later check does not report an error left
            // over from setup.
            al.GetError();
        }

        public static OpenALAudioContext Create()
        {
            return new OpenALAudioContext();
        }

        /// <summary>
        /// Each call yields a new ID. The nested source class keeps these IDs, and they are freed
        /// only through Dispose.
        /// </summary>
        private uint CreateSource()
        {
            var src = al.GenSource();
            return src;
        }

        private uint CreateBuffer()
        {
            return al.GenBuffer();
        }
        
        /// <summary>
        /// OpenAL copies the bytes into the buffer during this call, so the caller's pointer only
        /// has to stay pinned until it returns.
        /// </summary>
        private unsafe void BufferData(uint buffer, BufferFormat format, byte* pData, int size, int sampleRate)
        {
            al.BufferData(buffer, format, pData, size, sampleRate);
        }

        private void SetSourceBuffer(uint source, uint buffer)
        {
            al.SetSourceProperty(source, SourceInteger.Buffer, buffer);
        }

        public void Play(WaveAudioSource source) => al.SourcePlay(source.Source);
        public void Stop(WaveAudioSource source) => al.SourceStop(source.Source);
        public void Pause(WaveAudioSource source) => al.SourcePause(source.Source);
        public void Rewind(WaveAudioSource source) => al.SourceRewind(source.Source);

        /// <summary>
        /// Besides the given source and buffer, this destroys the context and device and disposes
        /// both API objects. Every source opened from this instance shares them, so none of those
        /// sources can be played afterwards.
        /// </summary>
        public unsafe void Dispose(WaveAudioSource source)
        {
            al.DeleteSource(source.Source);
            al.DeleteBuffer(source.Buffer);
            alc.DestroyContext(context);
            alc.CloseDevice(device);
            al.Dispose();
            alc.Dispose();
        }

        public class WaveAudioSource
        {
            /// <summary>
            /// The owning context; every AL call for this source goes through it.
            /// </summary>
            OpenALAudioContext contextAL;

            //Source ID
            /// <summary>
            /// Contextual source ID. By providing this ID, source can be played, paused, set loop property etc. 
            /// </summary>
            public uint Source { get; private set; }

            //Buffer ID
            /// <summary>
            /// Contextual buffer ID. By providing this ID, source's audio data can be modified.
            /// </summary>
            public uint Buffer { get; private set; }


            public WaveAudioSource(OpenALAudioContext context, string file) : this(context, File.ReadAllBytes(file)) { }

            public unsafe WaveAudioSource(OpenALAudioContext context, byte[] dataBs)
            {
                contextAL = context;
                var data = dataBs.AsSpan();

                // The read cursor. Each field read below advances it by its width, and a fixed
                // 12-byte header (RIFF, size, WAVE) comes before the first chunk.
                int ind = 0;
                if (data[ind++] != 'R' || data[ind++] != 'I' || data[ind++] != 'F' || data[ind++] != 'F')
                {
                    throw new Exception("Given file is not in RIFF format");
                }

                var chunkSize = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(ind, 4));

                ind += 4;

                if (data[ind++] != 'W' || data[ind++] != 'A' || data[ind++] != 'V' || data[ind++] != 'E')
                {
                    throw new Exception("Given file is not in WAVE format");
                }

                short audioFormat = -1;
                int sampleRate = -1;
                int byteRate = -1;
                short blockAlign = -1;
                short bitsPerSample = -1;
                BufferFormat format = (BufferFormat)0;

                // The IDs exist before parsing so that the data chunk can upload straight into
                // Buffer.
                Source = contextAL.CreateSource();
                Buffer = contextAL.CreateBuffer();

                //Assume there is only one fmt and data chunk and it is in the order fmt, data.
                while (ind + 4 < data.Length)
                {
                    // Each chunk starts with a four-character ID and a little-endian 32-bit size,
                    // and the loop runs while more than four bytes remain. In a canonical 44-byte
                    // header the fmt chunk starts at offset 12, and the data payload starts at 12
                    // + 8 + 16 + 8 = 44.
                    string s = $"{ (char)data[ind++]}{ (char)data[ind++]}{ (char)data[ind++]}{ (char)data[ind++]}";
                    int size = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(ind, 4));
                    ind += 4;

                    if (s == "fmt ")
                    {
                        // Only a 16-byte fmt body is accepted, laid out as the six fields read
                        // below.
                        if (size != 16)
                        {
                            throw new Exception($"Unknown Audio Format with subchunk1 size {size}");
                        }
                        short ss = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(ind, 2));
                        ind += 2;

                        // The first field must be 1. The next field, stored in audioFormat, is
                        // used as the channel count: 1 picks a mono format and 2 picks a stereo
                        // one.
                        if (ss != 1)
                        {
                            throw new Exception($"Unknown Audio Format with ID {ss}");
                        }

                        audioFormat = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(ind, 2));
                        ind += 2;

                        sampleRate = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(ind, 4));
                        ind += 4;

                        byteRate = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(ind, 4));
                        ind += 4;

                        blockAlign = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(ind, 2));
                        ind += 2;

                        bitsPerSample = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(ind, 2));
                        ind += 2;

                        // The channel count and bitsPerSample (8 or 16) together select one of
                        // four buffer formats; any other combination throws.
                        if (audioFormat == 1)
                        {
                            if (bitsPerSample == 8) format = BufferFormat.Mono8;
                            else if (bitsPerSample == 16) format = BufferFormat.Mono16;
                            else
                            {
                                throw new Exception($"Can't Play mono {bitsPerSample} sound.");
                            }
                        }
                        else if (audioFormat == 2)
                        {
                            if (bitsPerSample == 8) format = BufferFormat.Stereo8;
                            else if (bitsPerSample == 16) format = BufferFormat.Stereo16;
                            else
                            {
                                throw new Exception($"Can't Play stereo {bitsPerSample} sound.");
                            }
                        }
                        else
                        {
                            throw new Exception($"Can't play audio with {audioFormat} sound");
                        }

                    }
                    else if (s == "data")
                    {

                        // This chunk uses format and sampleRate, so a fmt chunk must come before
                        // it. Slice throws if the declared size runs past the end of the array.
                        var bytes = data.Slice(ind, size);
                        ind += size;

                        // Pinning gives BufferData a stable address for the slice only while the
                        // fixed block runs.
                        fixed (byte* pData = &bytes.GetPinnableReference())
                        {
                            contextAL.BufferData(Buffer, format, pData, size, sampleRate);
                        }
                    }
                    else if (s == "JUNK")
                    {
                        ind += size;
                    }
                    else if (s == "iXML")
                    {
                        var bytes = data.Slice(ind, size);
                        // The chunk's bytes are decoded as ASCII, and the cursor then moves past
                        // the chunk.
                        var ixml = Encoding.ASCII.GetString(bytes);
                        ind += size;

                    }
                    else
                    {
                        // Any other chunk ID is skipped by its declared size.
                        ind += size;
                    }
                }

                // The buffer is attached once, after all chunks are read. If there are several
                // data chunks, each one refills the same buffer and the last one wins.
                contextAL.SetSourceBuffer(Source, Buffer);

            }

            /// <summary>
            /// These forward to the owning context, which acts on this instance's Source ID.
            /// </summary>
            public void Play() => contextAL.Play(this);
            public void Pause() => contextAL.Pause(this);
            public void Rewind() => contextAL.Rewind(this);
            public void Stop() => contextAL.Stop(this);
        }

        public WaveAudioSource Open(byte[] data) => new WaveAudioSource(this, data);

        public WaveAudioSource Open(string file) => new WaveAudioSource(this, file);

    }
}
