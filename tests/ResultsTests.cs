/*
 * Builds AcquisitionResults straight from known samples at 1000 Hz, split into chunks that are
 * deflated one by one. It then checks the edge searches, the per-region display byte and a
 * BinaryFormatter round trip. Edges are placed at and near 4096-sample chunk boundaries, where a
 * search crosses from one chunk to the next.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using Logic;
using Xunit;

namespace Logic.Tests
{
    public class ResultsTests
    {
        /// <summary>
        /// Results over the given samples, each chunk deflated alone as the engine does.
        /// </summary>
        static AcquisitionResults Results(byte[] samples, int preTriggerSamples, int startingOffset, int chunkSize = 4096)
        {
            List<byte[]> chunks = new List<byte[]>();
            for (int offset = 0; offset < samples.Length; offset += chunkSize)
            {
                MemoryStream mem = new MemoryStream();
                using (DeflateStream stream = new DeflateStream(mem, CompressionMode.Compress, true))
                    stream.Write(samples, offset, chunkSize);
                chunks.Add(mem.ToArray());
            }
            // Samples before startingOffset are skipped: 24576 samples, offset 100 and 5000 before
            // the trigger give 19476 after it.
            int postTriggerSamples = samples.Length - startingOffset - preTriggerSamples;
            return new AcquisitionResults(1000, postTriggerSamples, preTriggerSamples, chunks, chunkSize, startingOffset);
        }

        static byte[] Samples(int length, int highFrom, int highTo)
        {
            byte[] samples = new byte[length];
            // Channel 0 is high on [highFrom, highTo) and every other bit is zero.
            for (int i = highFrom; i < highTo; i++)
                samples[i] = 1;
            return samples;
        }

        [Fact]
        public void EdgesAreTheNearestChangedSamples()
        {
            int edge = -1;
            // Inside the starting chunk, and none further on.
            AcquisitionResults results = Results(Samples(24576, 100, 24576), 0, 0);
            Assert.True(results.FindNextRightEdge(10, 1, ref edge));
            Assert.Equal(100, edge);
            Assert.True(results.FindNextLeftEdge(200, 1, ref edge));
            // The left search returns the last sample before the change, 99, not 100.
            Assert.Equal(99, edge);
            Assert.False(results.FindNextRightEdge(200, 1, ref edge));
            Assert.False(results.FindNextLeftEdge(50, 1, ref edge));
            // Mask 2 looks at channel 1, which never changes.
            Assert.False(results.FindNextRightEdge(10, 2, ref edge));

            // On the first sample of the chunk after the starting chunk.
            Assert.True(Results(Samples(24576, 8192, 24576), 0, 0).FindNextRightEdge(5000, 1, ref edge));
            Assert.Equal(8192, edge);
            // A one-sample pulse at 8192 gives the same edge.
            Assert.True(Results(Samples(24576, 8192, 8193), 0, 0).FindNextRightEdge(5000, 1, ref edge));
            Assert.Equal(8192, edge);

            // Starting on a chunk's first sample, the edge at the end of the chunk before last.
            byte[] samples = Samples(24576, 8193, 24576);
            for (int i = 0; i < 4096; i++)
                samples[i] = 1;
            // Samples 4096 to 8192 are all low, so the search passes over chunk 1 to the high end
            // of chunk 0.
            Assert.True(Results(samples, 0, 0).FindNextLeftEdge(8192, 1, ref edge));
            Assert.Equal(4095, edge);
        }

        [Fact]
        public void DisplayByteTogglesEachBitThatChangesInTheRegion()
        {
            int displayByte = 0;
            AcquisitionResults results = Results(Samples(24576, 300, 302), 0, 0);
            results.GetDisplayByteForRegion(100, 200, ref displayByte);
            // The pulse on samples 300 and 301 lies outside 100 to 200.
            Assert.Equal(0, displayByte);

            // Whole chunks: the two edges of the pulse toggle its bit once.
            results.GetDisplayByteForRegion(0, 8192, ref displayByte);
            Assert.Equal(1, displayByte);

            displayByte = 0;
            Results(new byte[24576], 0, 0).GetDisplayByteForRegion(0, 24576, ref displayByte);
            Assert.Equal(0, displayByte);
        }

        [Fact]
        public void SavedResultsReloadTheSame()
        {
            byte[] samples = new byte[6 * 4096];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = (byte)(i / 700);
            AcquisitionResults results = Results(samples, 5000, 100);
            results.PreRender();
            results.PreRender();

            MemoryStream file = new MemoryStream();
            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Serialize(file, results);
            file.Position = 0;
            AcquisitionResults loaded = (AcquisitionResults)formatter.Deserialize(file);

            Assert.Equal(results.TotalSamples, loaded.TotalSamples);
            Assert.Equal(results.PreTriggerSamples, loaded.PreTriggerSamples);
            Assert.Equal(results.TotalTimeS, loaded.TotalTimeS);
            for (int i = 0; i < results.TotalSamples; i++)
                Assert.Equal(samples[100 + i], loaded.data[i]);
            int edge = 0;
            Assert.True(loaded.FindNextRightEdge(5000, 0xFF, ref edge));
            // Data starts at raw sample 100, so index 5000 is raw 5100; the next change, on any
            // channel, is raw 5600, which is index 5500.
            Assert.Equal(5500, edge);
            // The transition table is rebuilt empty, so pre-rendering starts again from chunk 0.
            Assert.Equal(1.0 / 6, loaded.PreRender());

            // A noisy chunk larger than one read of the deflate stream still reads back whole.
            byte[] noise = new byte[16384];
            // A fixed seed keeps the noise, and so the test, the same on each run.
            new System.Random(1).NextBytes(noise);
            Assert.Equal(noise[16383], Results(noise, 0, 0, 16384).data[16383]);
        }
    }
}
