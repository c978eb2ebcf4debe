// Stand-in for the USB device driver of the eight-channel logic analyser, which can't be had here.
// A file device.bin in the folder passed to Init stands for a plugged-in device: its bytes are the
// samples that the eight inputs see (bit n = channel n), streamed in a loop while a capture runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace LogicInterfaceNamespace
{
    public delegate void OnConnectDelegate();
    public delegate void OnDisconnectDelegate();
    public delegate void OnErrorDelegate(USBErrorType error);
    public delegate void OnDataDelegate(byte[] data);
    public delegate bool GenerateSimulatedDataDelegate(long sampleNumber);

    public enum USBErrorType
    {
        ReadFailed
    }

    public class WinUSBLogicInterface
    {
        public event OnConnectDelegate OnConnect;
        public event OnDisconnectDelegate OnDisconnect;
        public event OnErrorDelegate OnError;
        public event OnDataDelegate OnData;

        private delegate bool FillBlockDelegate(byte[] block, long firstSampleNumber);

        private const int blockSize = 4 * 4096;
        private const int pollMilliseconds = 100;

        private string devicePath;
        private Timer poll;
        private bool connected;
        private CancellationTokenSource run;

        public bool Connected
        {
            get
            {
                return connected;
            }
        }

        public int SampleRateHz { get; set; }

        public void Init(string applicationStartupPath)
        {
            devicePath = Path.Combine(applicationStartupPath, "device.bin");
            Poll(null);
            poll = new Timer(Poll, null, pollMilliseconds, pollMilliseconds);
        }

        void Poll(object state)
        {
            bool present = File.Exists(devicePath);
            if (present == connected)
                return;

            connected = present;
            if (present && OnConnect != null)
                OnConnect();
            else if (!present && OnDisconnect != null)
                OnDisconnect();
        }

        public void Start()
        {
            byte[] samples = File.ReadAllBytes(devicePath);
            Stream(delegate(byte[] block, long firstSampleNumber)
            {
                if (samples.Length == 0 || !File.Exists(devicePath))
                    return false;

                for (int i = 0; i < block.Length; i++)
                    block[i] = samples[(firstSampleNumber + i) % samples.Length];
                return true;
            });
        }

        public void StartSimulation(List<GenerateSimulatedDataDelegate> GenerateSimulatedData)
        {
            Stream(delegate(byte[] block, long firstSampleNumber)
            {
                for (int i = 0; i < block.Length; i++)
                {
                    int sample = 0;
                    for (int channel = 0; channel < GenerateSimulatedData.Count; channel++)
                    {
                        if (GenerateSimulatedData[channel](firstSampleNumber + i))
                            sample |= 1 << channel;
                    }
                    block[i] = (byte)sample;
                }
                return true;
            });
        }

        /// <summary>
        /// Only tells the running stream to end; it never waits for the stream's thread, since the
        /// caller may be that thread.
        /// </summary>
        public void Stop()
        {
            if (run != null)
                run.Cancel();
        }

        void Stream(FillBlockDelegate fillBlock)
        {
            CancellationTokenSource thisRun = new CancellationTokenSource();
            run = thisRun;
            TimeSpan blockTime = TimeSpan.FromSeconds((double)blockSize / SampleRateHz);

            Thread thread = new Thread(delegate()
            {
                for (long sampleNumber = 0; ; sampleNumber += blockSize)
                {
                    Thread.Sleep(blockTime);
                    byte[] block = new byte[blockSize];
                    bool filled = fillBlock(block, sampleNumber);
                    if (thisRun.IsCancellationRequested)
                        return;

                    if (!filled)
                    {
                        if (OnError != null)
                            OnError(USBErrorType.ReadFailed);
                        return;
                    }

                    if (OnData != null)
                        OnData(block);
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
