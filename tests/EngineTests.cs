using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Logic;
using LogicInterfaceNamespace;
using Xunit;

namespace Logic.Tests
{
    /// <summary>
    /// Drives AcquisitionEngine as a caller does, on the device stand-in: a device.bin in a
    /// temporary folder, or generators.
    /// </summary>
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// Every wait is bounded, so a missing event fails its assert instead of hanging the run.
        /// </summary>
        static readonly TimeSpan wait = TimeSpan.FromSeconds(10);

        readonly string folder = Directory.CreateTempSubdirectory().FullName;
        readonly Session session = new Session();
        readonly AcquisitionEngine engine;
        readonly ManualResetEvent connected = new ManualResetEvent(false);
        readonly ManualResetEvent disconnected = new ManualResetEvent(false);
        readonly ManualResetEvent triggered = new ManualResetEvent(false);
        readonly ManualResetEvent succeeded = new ManualResetEvent(false);
        readonly ManualResetEvent failed = new ManualResetEvent(false);

        public EngineTests()
        {
            // Blocks of 16384 samples come 164 ms apart, so a test can act between two of them.
            session.logicSettings.SampleRateHz = 100000;
            session.logicSettings.SamplesToCollectPreTrigger = 5000;
            session.logicSettings.SamplesToCollectPostTrigger = 8000;
            session.trigger[0] = TriggerCondition.RisingEdge;

            engine = new AcquisitionEngine(session);
            engine.OnConnect += delegate() { connected.Set(); };
            engine.OnDisconnect += delegate() { disconnected.Set(); };
            engine.OnTrigger += delegate(double filled) { triggered.Set(); };
            engine.OnSuccess += delegate() { succeeded.Set(); };
            engine.OnError += delegate(USBErrorType error) { failed.Set(); };
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Samples whose channel 0 rises once, at riseAt, with the other channels counting.
        /// </summary>
        byte[] PlugDevice(int length, int riseAt)
        {
            byte[] samples = new byte[length];
            for (int i = 0; i < length; i++)
                samples[i] = (byte)((i * 2) | (i >= riseAt && i < riseAt + 100 ? 1 : 0));
            File.WriteAllBytes(Path.Combine(folder, "device.bin"), samples);
            return samples;
        }

        [Fact]
        public void PlugAndUnplugAreTold()
        {
            engine.Init(folder, false, false);
            Assert.False(engine.Connected);
            // Assert.Throws wants exactly Exception, so the engine must throw that type and not a
            // subclass.
            Assert.Throws<Exception>(() => engine.Start());

            PlugDevice(4096, 0);
            Assert.True(connected.WaitOne(wait));
            Assert.True(engine.Connected);

            File.Delete(Path.Combine(folder, "device.bin"));
            Assert.True(disconnected.WaitOne(wait));
            Assert.False(engine.Connected);
        }

        [Fact]
        public void DeviceCaptureHoldsTheWindowAroundTheTrigger()
        {
            // The trigger lies several blocks in, so the rolling pre-trigger window has dropped chunks.
            byte[] samples = PlugDevice(100000, 70000);
            engine.Init(folder, false, false);
            engine.Start();
            Assert.Throws<Exception>(() => engine.Start());
            Assert.True(succeeded.WaitOne(wait));

            AcquisitionResults results = engine.results;
            Assert.Equal(5000, results.PreTriggerSamples);
            Assert.Equal(8000, results.PostTriggerSamples);
            for (int i = 0; i < results.TotalSamples; i++)
                Assert.Equal(samples[70000 - 5000 + i], results.data[i]);
            Assert.False(engine.InProgress);
        }

        [Fact]
        public void SimulatedCaptureUsesTheGeneratorsAndIsRefusedWithADevice()
        {
            List<GenerateSimulatedDataDelegate> generators = new List<GenerateSimulatedDataDelegate> {
                n => n % 10000 >= 3000,
                n => n % 3 == 0 };
            engine.StartSimulation(generators);
            Assert.True(succeeded.WaitOne(wait));

            // Only 3000 samples came before the trigger, fewer than the 5000 asked for.
            AcquisitionResults results = engine.results;
            Assert.Equal(3000, results.PreTriggerSamples);
            Assert.Equal(11000, results.TotalSamples);
            for (int i = 0; i < results.TotalSamples; i++)
                Assert.Equal((generators[0](i) ? 1 : 0) | (generators[1](i) ? 2 : 0), results.data[i]);

            PlugDevice(4096, 0);
            engine.Init(folder, false, false);
            Assert.Throws<Exception>(() => engine.StartSimulation(generators));
        }

        [Fact]
        public void StopBeforeTheTriggerKeepsNothing()
        {
            // riseAt equal to the length keeps channel 0 low, so the trigger never fires.
            PlugDevice(50000, 50000);
            engine.Init(folder, false, false);
            engine.Start();
            // 50 ms is less than the 164 ms before the first block arrives.
            Thread.Sleep(50);
            engine.Stop();

            // InProgress is false as soon as Stop returns, and results are still null after a
            // further pause.
            Assert.False(engine.InProgress);
            Thread.Sleep(50);
            Assert.Null(engine.results);
            // Stop with no capture in progress throws.
            Assert.Throws<Exception>(() => engine.Stop());
        }

        [Fact]
        public void StopAfterTheTriggerKeepsWhatWasStored()
        {
            // At 100 kHz this target takes 1000 s, so only the Stop ends the capture.
            session.logicSettings.SamplesToCollectPostTrigger = 100000000;
            byte[] samples = PlugDevice(50000, 10000);
            engine.Init(folder, false, false);
            engine.Start();
            Assert.True(triggered.WaitOne(wait));
            engine.Stop();
            // A repeated Stop before the capture has ended is accepted, unlike the Stop at the end
            // of the previous test.
            engine.Stop();
            Assert.True(succeeded.WaitOne(wait));

            AcquisitionResults results = engine.results;
            Assert.InRange(results.PostTriggerSamples, 1, 100000000 - 1);
            Assert.Equal(samples[10000], results.data[results.PreTriggerSamples]);
            // data[PreTriggerSamples] is the first high sample, and the one before it is the last
            // low one.
            Assert.Equal(samples[9999], results.data[results.PreTriggerSamples - 1]);
            Assert.Equal(100000000, session.logicSettings.SamplesToCollectPostTrigger);
        }

        [Fact]
        public void DeviceErrorEndsAndDiscardsTheCapture()
        {
            // Unplugged after a Stop that shortened the post-trigger target, before the next block.
            PlugDevice(50000, 10000);
            engine.Init(folder, false, false);
            engine.Start();
            Assert.True(triggered.WaitOne(wait));
            engine.Stop();
            File.Delete(Path.Combine(folder, "device.bin"));

            Assert.True(failed.WaitOne(wait));
            Assert.False(engine.InProgress);
            Assert.Null(engine.results);
            // The failed capture is discarded, and the post-trigger setting is back at its
            // constructor value.
            Assert.Equal(8000, session.logicSettings.SamplesToCollectPostTrigger);
        }
    }
}
