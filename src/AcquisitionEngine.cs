/*
 * Receives byte blocks from a WinUSB logic interface and watches them for the first byte that
 * satisfies the session trigger. Before the trigger it keeps a rolling window of raw 4096-byte
 * chunks. From the trigger on, it stores each chunk Deflate-compressed until the post-trigger
 * sample target is met. It then compresses the remaining raw chunks and hands the whole list to
 * AcquisitionResults, which reads it through CompressedDataSource, a random-access reader that
 * decompresses one chunk at a time. TransitionData condenses each 4096-sample block into one byte
 * of changed channel bits, so edge searches and display bytes can skip quiet blocks. Start or
 * StartSimulation must run before blocks are accepted, and Cleanup resets the capture on success,
 * on error or on a pre-trigger Stop; the data, error, start and stop paths all take threadSync.
 */
using System;
using System.Collections.Generic;
using LogicInterfaceNamespace;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;

namespace Logic
{
    public class AcquisitionEngine
    {
        #region events

        public delegate void OnConnectDelegate();
        public event OnConnectDelegate OnConnect;

        public delegate void OnDisconnectDelegate();
        public event OnDisconnectDelegate OnDisconnect;

        public delegate void OnErrorDelegate(LogicInterfaceNamespace.USBErrorType error);
        public event OnErrorDelegate OnError;

        public delegate void OnProgressDelegate(double percentComplete);
        public event OnProgressDelegate OnProgress;

        public delegate void OnStartDelegate();
        public event OnStartDelegate OnStart;

        public delegate void OnTriggerDelegate(double proportionOfPreTriggerBufferFilled);
        public event OnTriggerDelegate OnTrigger;

        public delegate void OnSuccessDelegate();
        public event OnSuccessDelegate OnSuccess;

        #endregion

        #region private member variables

        private LogicInterfaceNamespace.WinUSBLogicInterface logic = new WinUSBLogicInterface();
        /// <summary>
        /// Every incoming block must be a whole multiple of this size, or the save methods throw;
        /// it is also the unit by which the pre-trigger window grows and shrinks.
        /// </summary>
        private int chunkSize = 4096;
        /// <summary>
        /// Set by Start or StartSimulation once the interface has started, and cleared only by
        /// Cleanup; logic_OnData drops any block that arrives while it is false.
        /// </summary>
        private bool inProgress = false;

        private object threadSync = new object();

        #region state

        private bool triggered;
        private int triggerChunkOffset;
        private int triggerChunk;
        /// <summary>
        /// Bytes stored ahead of the trigger byte, counted from the first chunk now in dataChunks;
        /// the post-trigger sample count is always the stored total minus this value.
        /// </summary>
        private int preTriggerByteCount;

        #region PreTrigger

        /// <summary>
        /// Number of leading raw chunks in dataChunks, as returned by the last pre-trigger save;
        /// only these entries still need compressing when the capture succeeds.
        /// </summary>
        private int numberOfUncompressedChunks;
        /// <summary>
        /// Raw pre-trigger chunks come first, followed by compressed chunks; an entry's position
        /// times chunkSize gives its sample offset.
        /// </summary>
        private List<byte[]> dataChunks;

        #endregion

        #region PostTrigger

        private int dataSamplesSaved;

        #endregion

        #endregion

        #endregion

        #region public member variables

        public Session session;

        /// <summary>
        /// Reports false whenever no capture is running, whatever the stored flag holds.
        /// </summary>
        public bool IsTriggered
        {
            get
            {
                lock (threadSync)
                {
                    if (!inProgress)
                        return false;

                    return triggered;
                }
            }
        }

        public bool Connected
        {
            get
            {
                return logic.Connected;
            }
        }

        /// <summary>
        /// Unlike IsTriggered, this getter reads the flag without taking threadSync.
        /// </summary>
        public bool InProgress
        {
            get
            {
                return inProgress;
            }
        }

        /// <summary>
        /// Cleared by Start and StartSimulation, and assigned only on the success path of
        /// logic_OnData; Cleanup leaves it alone, so the last results stay readable until the next
        /// start.
        /// </summary>
        public AcquisitionResults results;

        #endregion

        #region INIT

        /// <summary>
        /// Subscribes to the interface events before any capture can begin and starts from an empty
        /// chunk list.
        /// </summary>
        public AcquisitionEngine(Session _session)
        {
            session = _session;

            logic.OnConnect += new LogicInterfaceNamespace.OnConnectDelegate(logic_OnConnect);
            logic.OnDisconnect += new LogicInterfaceNamespace.OnDisconnectDelegate(logic_OnDisconnect);
            logic.OnError += new LogicInterfaceNamespace.OnErrorDelegate(logic_OnError);
            logic.OnData += new OnDataDelegate(logic_OnData);

            dataChunks = new List<byte[]>();
            triggerChunk = 0;
            triggerChunkOffset = 0;
            dataSamplesSaved = 0;
            numberOfUncompressedChunks = 0;
        }

        /// <summary>
        /// Resets the session trigger before initializing the interface with the startup path.
        /// </summary>
        public void Init(string applicationStartupPath, bool loadDefaultCypressPartWithFirmware, bool loadDefaultCypressPartEeprom)
        {
            session.trigger.ResetState();

            logic.Init(applicationStartupPath);
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// Handles one block: it searches for the trigger if none has been found yet, stores the
        /// block raw or compressed, and reports trigger, progress or success.
        /// </summary>
        void logic_OnData(byte[] data)
        {
            lock(threadSync)
            {
                if (!inProgress)
                    return;

                bool triggerJustOccurred = false;
                int dataBufferStartIndex = 0;

                if (!triggered)
                {
                    // data[0] is always tested, but later bytes are tested only when they differ
                    // from the byte before them, so each run of equal bytes costs one trigger
                    // test. For the block [3,3,5,5], value 3 is tested at index 0 and value 5 at
                    // index 2.
                    byte lastByte = data[0];
                    if (session.trigger.DoesIntSatisfyTrigger(lastByte))
                    {
                        triggered = true;
                    }
                    else
                    {
                        int end = data.Length;
                        for (int i = 1; i < end; i++)
                        {
                            byte nextByte = data[i];
                            if (nextByte != lastByte)
                            {
                                lastByte = nextByte;
                                if (session.trigger.DoesIntSatisfyTrigger(nextByte))
                                {
                                    triggered = true;
                                    // Position of the trigger byte within this block; it stays 0
                                    // when data[0] satisfies the trigger.
                                    dataBufferStartIndex = i;
                                    break;
                                }
                            }
                        }
                    }

                    //if trigger just occured, compute start index of a possible start chunk
                    if (triggered)
                    {
                        triggerJustOccurred = true;

                        // For example, with 3 chunks already stored and the trigger at index 5000
                        // of this block, triggerChunk is 5000/4096 + 3 = 4, the offset is 904, and
                        // preTriggerByteCount is 4*4096 + 904 = 17288.
                        GetTriggerChunkAndOffset(dataBufferStartIndex, out triggerChunk, out triggerChunkOffset, out preTriggerByteCount);

                    }
                }

                //if trigger never occured, save the data and delete a whole chunk of old data.
                if (!triggered)
                {
                    // Reached only while no trigger has been found; the block that holds the
                    // trigger never passes through here.
                    numberOfUncompressedChunks = SavePreTriggerData(data);
                }

                if (triggered)
                {
                    // The whole triggering block is compressed, including the bytes ahead of the
                    // trigger index, which preTriggerByteCount already counts.
                    SaveCompressedData(data);

                    //trigger just occured, so update caller on pre-buffer progress.
                    if (triggerJustOccurred)
                    {
                        // The pre-trigger window can hold up to a chunk more than the setting,
                        // plus the bytes ahead of the trigger in this block, so the ratio can
                        // exceed 1: 17288 stored against a setting of 8192 gives about 2.11, which
                        // is clamped to 1.0.
                        double percent = (double)preTriggerByteCount / session.logicSettings.SamplesToCollectPreTrigger;

                        if (percent > 1.0)
                            percent = 1.0;

                        if (OnTrigger != null)
                            OnTrigger(percent);
                    }
                }

                if (triggered)
                {
                    // Counts the samples from the trigger byte onward. With 7 chunks stored and
                    // 17288 pre-trigger bytes, this is 28672 - 17288 = 11384.
                    dataSamplesSaved = (dataChunks.Count * chunkSize) - preTriggerByteCount;

                    // Blocks arrive whole, so the stored count can pass the target; the results
                    // use only the target's worth of samples.
                    if (dataSamplesSaved >= session.logicSettings.SamplesToCollectPostTrigger)
                    {

                        if (OnProgress != null)
                            OnProgress(1.0);

                        // Must run before the results are built, because CompressedDataSource
                        // inflates every chunk it reads, the raw leading ones included.
                        CompressPreTriggerData(numberOfUncompressedChunks);


                        //send data back to caller

                        int startingByteOffset = 0;
                        // Skips the surplus pre-trigger bytes so the results begin exactly
                        // SamplesToCollectPreTrigger samples before the trigger: 17288 stored
                        // against 8192 gives an offset of 9096.
                        if (preTriggerByteCount > session.logicSettings.SamplesToCollectPreTrigger)
                        {
                            startingByteOffset = preTriggerByteCount - session.logicSettings.SamplesToCollectPreTrigger;
                        }

                        // When fewer pre-trigger bytes were stored than requested, all of them are
                        // used and the starting offset stays 0.
                        int presamplesInBuffer = preTriggerByteCount;
                        if (presamplesInBuffer > session.logicSettings.SamplesToCollectPreTrigger)
                            presamplesInBuffer = session.logicSettings.SamplesToCollectPreTrigger;

                        results = new AcquisitionResults(
                            session.logicSettings.SampleRateHz, 
                            session.logicSettings.SamplesToCollectPostTrigger, 
                            presamplesInBuffer, 
                            dataChunks, 
                            chunkSize, 
                            startingByteOffset);

                        // Cleanup gives the engine a new chunk list, so the list held by the
                        // results is not touched by the next capture; it runs before OnSuccess, so
                        // subscribers see InProgress false with results already set.
                        Cleanup();

                        if (OnSuccess != null)
                            OnSuccess();

                        // Puts back the target that Stop lowered; the results above were built
                        // with the shortened value.
                        if (numberOfSamplesToCollectNeedsRestore)
                        {
                            numberOfSamplesToCollectNeedsRestore = false;
                            session.logicSettings.SamplesToCollectPostTrigger = numberOfSamplesToCollectBackup;
                        }
                    }
                    else
                    {
                        // For example, 11384 samples saved against a target of 40000 reports about
                        // 0.285.
                        if (OnProgress != null)
                            OnProgress((double)dataSamplesSaved / session.logicSettings.SamplesToCollectPostTrigger);
                    }
                }
            }
        }

        /// <summary>
        /// Converts an index within the incoming block into an absolute chunk and offset, assuming
        /// the block will be appended after the chunks already stored.
        /// </summary>
        void GetTriggerChunkAndOffset(int index, out int triggerChunk, out int triggerChunkOffset, out int preTriggerByteCount)
        {
            triggerChunk = (index / chunkSize) + dataChunks.Count;
            triggerChunkOffset = index % chunkSize;
            preTriggerByteCount = ((triggerChunk) * chunkSize) + triggerChunkOffset;
        }

        /// <summary>
        /// Appends the block raw, then drops the oldest whole chunks, keeping at least
        /// SamplesToCollectPreTrigger bytes but fewer than that plus one chunk. With a setting of
        /// 10000 and 5 chunks (20480 bytes), (20480-10000)/4096 = 2 chunks go and 12288 bytes stay;
        /// when the setting exceeds the total, the quotient is zero or negative and nothing is
        /// removed.
        /// </summary>
        int SavePreTriggerData(byte[] data)
        {
            SaveUncompressedData(data);

            int total = dataChunks.Count * chunkSize;
            int removalChunkCount = (total - session.logicSettings.SamplesToCollectPreTrigger) / chunkSize;
            for (int i = 0; i < removalChunkCount; i++)
            {
                dataChunks.RemoveAt(0);
            }

            return dataChunks.Count;
        }

        void SavePostTriggerData(byte[] data)
        {
            SaveCompressedData(data);
        }

        /// <summary>
        /// Copies each chunk into its own array, so the stored chunks do not share the incoming
        /// buffer; a length that is not a multiple of chunkSize throws before any chunk is added.
        /// </summary>
        void SaveUncompressedData(byte[] data)
        {
            int dataLength = data.Length;
            int numChunks = dataLength / chunkSize;
            if (dataLength % chunkSize != 0)
                throw new Exception();

            int currentIndex = 0;
            for(int i = 0; i < numChunks; i++)
            {
                byte[] chunk = new byte[chunkSize];
                Array.Copy(data, currentIndex, chunk, 0, chunkSize);
                dataChunks.Add(chunk);

                currentIndex += chunkSize;
            }
        }

        /// <summary>
        /// Replaces the first n entries in place with their compressed form, leaving the later,
        /// already compressed entries untouched.
        /// </summary>
        void CompressPreTriggerData(int numberOfUncompressedTriggerChunks)
        {
            for (int i = 0; i < numberOfUncompressedTriggerChunks; i++)
            {
                //only compress the pre-triggerd data that is not part of the flat-line
                MemoryStream mem = new MemoryStream();
                // The stream is opened with leaveOpen set, so the MemoryStream stays usable after
                // Close flushes the final compressed bytes, and ToArray returns the complete
                // stream.
                DeflateStream stream = new DeflateStream(mem, CompressionMode.Compress, true);
                stream.Write(dataChunks[i], 0, chunkSize);
                stream.Close();

                dataChunks[i] = mem.ToArray();
            }
        }

        /// <summary>
        /// Compresses each chunk on its own, so CompressedDataSource can inflate any single chunk
        /// without reading its neighbours.
        /// </summary>
        void SaveCompressedData(byte[] data)
        {
            int dataLength = data.Length;
            int numChunks = dataLength / chunkSize;
            if (dataLength % chunkSize != 0)
                throw new Exception();

            int currentIndex = 0;

            for (int i = 0; i < numChunks; i++)
            {
                MemoryStream mem = new MemoryStream();
                DeflateStream stream = new DeflateStream(mem, CompressionMode.Compress, true);
                stream.Write(data, currentIndex, chunkSize);
                stream.Close();

                dataChunks.Add(mem.ToArray());

                currentIndex += chunkSize;
            }
        }

        delegate void logic_OnErrorDelegate(USBErrorType error);
        /// <summary>
        /// Under the lock it ends the capture, restores any target that Stop lowered, and only then
        /// raises OnError.
        /// </summary>
        void logic_OnError(LogicInterfaceNamespace.USBErrorType error)
        {
            lock (threadSync)
            {
                Cleanup();
                // A target that Stop shortened is restored, since no success will restore it.
                if (numberOfSamplesToCollectNeedsRestore)
                    session.logicSettings.SamplesToCollectPostTrigger = numberOfSamplesToCollectBackup;
                numberOfSamplesToCollectNeedsRestore = false;
                if (OnError != null)
                    OnError(error);
            }
        }

        /// <summary>
        /// Forwarded without taking threadSync, since no capture state is touched.
        /// </summary>
        void logic_OnDisconnect()
        {
            if (OnDisconnect != null)
                OnDisconnect();
        }

        void logic_OnConnect()
        {
            if (OnConnect != null)
                OnConnect();
        }
        #endregion

        /// <summary>
        /// The sample rate is pushed to the interface before it starts. inProgress is set only
        /// after logic.Start returns, so if that call throws the engine stays idle.
        /// </summary>
        public void Start()
        {
            lock (threadSync)
            {
                if (!logic.Connected)
                    throw new Exception("Can't start the acquisition when hardware is not connected");

                if (inProgress)
                    throw new Exception("Can't start the acquisition when it's already in progress");

                if (triggered)
                    throw new Exception("code problem");

                results = null;

                logic.SampleRateHz = session.logicSettings.SampleRateHz;
                logic.Start();
                inProgress = true;

                if (OnStart != null)
                    OnStart();

            }
        }

        /// <summary>
        /// Same sequence as Start, but the simulated-data generators are passed to the interface,
        /// and it is refused while hardware is connected.
        /// </summary>
        public void StartSimulation(List<GenerateSimulatedDataDelegate> GenerateSimulatedData)
        {
            lock (threadSync)
            {
                if (logic.Connected)
                    throw new Exception("Simulation mode is not allowed when Logic is plugged in");

                if (inProgress)
                    throw new Exception("Can't start the acquisition when it's already in progress");

                if (triggered)
                    throw new Exception("code problem");

                results = null;

                logic.SampleRateHz = session.logicSettings.SampleRateHz;
                logic.StartSimulation(GenerateSimulatedData);
                inProgress = true;

                if (OnStart != null)
                    OnStart();

            }
        }

        /// <summary>
        /// True while SamplesToCollectPostTrigger holds a value that Stop lowered; cleared on
        /// success or error once that value has been restored.
        /// </summary>
        bool numberOfSamplesToCollectNeedsRestore = false;
        int numberOfSamplesToCollectBackup;
        /// <summary>
        /// Once triggered, Stop does not end the capture at once. It lowers the post-trigger target
        /// to what is already stored, so the next data block meets the target and the normal
        /// success path builds the results. The old target is saved once for restoring, so a second
        /// Stop before that block does not save the shortened one. Before the trigger there is
        /// nothing to keep, so the capture is simply discarded.
        /// </summary>
        public void Stop()
        {
            lock (threadSync)
            {
                if (!inProgress)
                    throw new Exception("Can't stop the acquisition when it's not already in progress");

                if (triggered)
                {
                    if (!numberOfSamplesToCollectNeedsRestore)
                        numberOfSamplesToCollectBackup = session.logicSettings.SamplesToCollectPostTrigger;
                    numberOfSamplesToCollectNeedsRestore = true;
                    // Once triggered, the trigger block is already stored, so this value is at
                    // least 1. With 7 chunks and 17288 pre-trigger bytes it is 11384, which equals
                    // the count already saved, so the next block meets the target.
                    int newAmountToCollect = dataChunks.Count * chunkSize - preTriggerByteCount;
                    session.logicSettings.SamplesToCollectPostTrigger = newAmountToCollect;
                }
                else
                {
                    // Before the trigger, the capture ends here with no results and with neither
                    // OnSuccess nor OnError raised.
                    Cleanup();
                }
            }
        }
        ~AcquisitionEngine()
        {
        }

        /// <summary>
        /// Does nothing unless a capture is running, so a second call has no effect.
        /// preTriggerByteCount is not reset, because each new trigger rewrites it before it is
        /// read.
        /// </summary>
        private void Cleanup()
        {
            if (inProgress)
            {
                logic.Stop();
                session.trigger.ResetState();
                triggered = false;
                inProgress = false;

                dataChunks = new List<byte[]>();
                triggerChunk = 0;
                triggerChunkOffset = 0;
                dataSamplesSaved = 0;
                numberOfUncompressedChunks = 0;
            }
        }
    }

    #region CompressedDataSource

    /// <summary>
    /// Keeps one byte per 4096-sample block of a CompressedDataSource, with a bit set for each
    /// channel that changes across that block. The bytes are computed lazily on first access or
    /// through PreRender, and cached.
    /// </summary>
    [Serializable()]
    public class TransitionData
    {
        private int transitionChunkSize = 4096;

        /// <summary>
        /// Cached transition bytes, one per block; an entry is meaningful only where
        /// transitionChunksValid is nonzero.
        /// </summary>
        private byte[] transitionChunks;
        /// <summary>
        /// Last sample of each computed block, so the next block can use it as its reference sample
        /// without reading the source again.
        /// </summary>
        private byte[] lastBytes;
        private byte[] transitionChunksValid;
        private CompressedDataSource data;

        private int length;
        private int preRenderProgress;

        public int ChunkSize { get { return transitionChunkSize; } }
        public int Length { get { return length; } }


        public TransitionData(CompressedDataSource _data)
        {
            data = _data;
            // Rounds up so a partial last block still gets its own entry: a length of 10000 gives
            // 2 full blocks plus 1808 samples, so 3 entries.
            int numChunks = data.Length / transitionChunkSize;
            if (data.Length % transitionChunkSize != 0)
                numChunks++;

            length = numChunks;

            transitionChunks = new byte[numChunks];
            transitionChunksValid = new byte[numChunks];
            lastBytes = new byte[numChunks];

        }

        /// <summary>
        /// Computes the block on first read; later reads return the cached byte.
        /// </summary>
        public byte this[int index]
        {
            get
            {
                if (transitionChunksValid[index] == 0)
                    ComputeChunk(index);

                return transitionChunks[index];
            }
        }

        /// <summary>
        /// Computes at most one block per call and returns the fraction done; once every block is
        /// done, each call returns 1.0.
        /// </summary>
        public double PreRender()
        {
            //pre-render the transitions over time so that when the data is actually displayed it will be fast.

            if (preRenderProgress < length)
            {
                ComputeChunk(preRenderProgress);
                preRenderProgress++;
            }

            return (double)preRenderProgress / length;
        }

        /// <summary>
        /// Each sample in the block is compared with one reference sample taken from before the
        /// block. Any change of a bit between two samples means at least one of them differs from
        /// the reference in that bit, so the OR of these XORs marks every channel that changes.
        /// </summary>
        void ComputeChunk(int index)
        {
            int startIndex = index * transitionChunkSize;
            int stopIndex = startIndex + transitionChunkSize;
            // For the last block the end is clamped to the final sample, which the loop skips but
            // the nextByte step below still compares.
            if (stopIndex >= data.Length)
                stopIndex = data.Length - 1;

            int lastByte;
            if (startIndex > 0)
            {
                // When the previous block is already computed, its saved last sample is used,
                // which avoids a read that could make the source inflate another chunk.
                if (transitionChunksValid[index - 1] != 0)
                    lastByte = lastBytes[index - 1];
                else
                    lastByte = data[startIndex - 1];
            }
            else
                lastByte = data[startIndex];

            int byteResult = 0;
            for (int j = startIndex; j < stopIndex; j++)
            {
                byteResult |= (lastByte ^ data[j]);
            }

            // Also compares the first sample after the block, so a change right at the boundary is
            // flagged in this block too. If block 0 holds only 0x01 and block 1 starts with 0x03,
            // block 0's byte is 0x02.
            int nextByte = data[stopIndex];

            byteResult |= (lastByte ^ nextByte);

            transitionChunks[index] = (byte)byteResult;
            transitionChunksValid[index] = 1;
            lastBytes[index] = data[stopIndex - 1];
        }
    }

    
    /// <summary>
    /// Gives random access to a list of Deflate-compressed chunks, shifted by startingOffset, and
    /// keeps one inflated chunk cached. Reading in order inflates each chunk once, while jumping
    /// between chunks inflates on every switch.
    /// </summary>
    [Serializable()]
    public class CompressedDataSource : ISerializable
    {
        private List<byte[]> dataChunks;
        private int chunkSize;

        private byte[] cache;
        private int cacheIndex;

        private int length;
        private int startingOffset;

        public CompressedDataSource(List<byte[]> _dataChunks, int _chunkSize, int _startingOffset, int _length)
        {
            dataChunks = _dataChunks;
            chunkSize = _chunkSize;
            startingOffset = _startingOffset;
            length = _length;

            cache = new byte[chunkSize];
            cacheIndex = 0;
            // Chunk 0 is inflated right away, so the cache holds what cacheIndex 0 claims; an
            // empty chunk list throws here.
            UpdateCache(0);
        }

        /// <summary>
        /// Only the four fields written by GetObjectData are restored; the cache is rebuilt from
        /// chunk 0 the same way as in the other constructor.
        /// </summary>
        public CompressedDataSource(SerializationInfo info, StreamingContext context)
        {
            dataChunks = (List<byte[]>)info.GetValue("dataChunks", typeof(List<byte[]>));
            chunkSize = (int)info.GetValue("chunkSize", typeof(int));
            startingOffset = (int)info.GetValue("startingOffset", typeof(int));
            length = (int)info.GetValue("length", typeof(int));

            cache = new byte[chunkSize];
            cacheIndex = 0;
            UpdateCache(0);
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("dataChunks", dataChunks);
            info.AddValue("chunkSize", chunkSize);
            info.AddValue("startingOffset", startingOffset);
            info.AddValue("length", length);
        }

        public int Length
        {
            get
            {
                return length;
            }
        }

        public byte this[int index]
        {
            get
            {
                // The offset moves logical index 0 into the stored data: with startingOffset 9096,
                // index 0 reads chunk 2 at position 904.
                index += startingOffset;

                if (index / chunkSize != cacheIndex)
                    UpdateCache(index);
                return cache[index % chunkSize];
            }
        }

        /// <summary>
        /// Reloads the cache for the chunk that holds an already offset index; only a chunk index
        /// past the end of the list throws, and the logical Length is not checked here.
        /// </summary>
        void UpdateCache(int index)
        {
            cacheIndex = index / chunkSize;

            if (cacheIndex >= dataChunks.Count)
            {
                string msg = "Request for data was out of range.";
                msg += " Details: ";
                msg += index;
                msg += ",";
                msg += Length;
                msg += ",";
                msg += chunkSize;
                msg += ",";
                msg += dataChunks.Count;

                throw new Exception(msg);
            }

            MemoryStream orig = new MemoryStream(dataChunks[cacheIndex]);
            orig.Seek(0, SeekOrigin.Begin);

            DeflateStream stream = new DeflateStream(orig, CompressionMode.Decompress, true);
            // One Read may return less than a chunk, so reads go on until the chunk is full.
            stream.ReadExactly(cache, 0, chunkSize);
            stream.Close();
        }
    }

    /// <summary>
    /// Holds a finished capture: sample counts, times derived from the sample rate, the compressed
    /// samples and their transition summary, plus edge searches and display-byte queries over them.
    /// </summary>
    [Serializable()]
    public class AcquisitionResults : ISerializable
    {
        private int sampleRateHz;
        private int postTriggerSamples;
        private int preTriggerSamples;
        private int totalSamples;

        private double totalTime;
        private double postTriggerTime;
        private double preTriggerTime;

        private TransitionData transitionData;
        public CompressedDataSource data;

        public AcquisitionResults(int _sampleRateHz, int _postTriggerSamples, int _preTriggerSamples, List<byte[]> dataChunks, int chunkSize, int startingOffset)
        {
            sampleRateHz = _sampleRateHz;
            postTriggerSamples = _postTriggerSamples;
            preTriggerSamples = _preTriggerSamples;
            // For example, 8192 pre-trigger plus 40000 post-trigger samples at 1000000 Hz gives
            // 48192 samples and a total time of 0.048192 s.
            totalSamples = preTriggerSamples + postTriggerSamples;

            totalTime = (double)totalSamples / sampleRateHz;
            postTriggerTime = (double)postTriggerSamples / sampleRateHz;
            preTriggerTime = (double)preTriggerSamples / sampleRateHz;

            data = new CompressedDataSource(dataChunks, chunkSize, startingOffset, totalSamples);

            // Built over the same source; no transition byte is computed until it is read or
            // PreRender is called.
            transitionData = new TransitionData(data);
        }

        //NOTE: added for serializable
        public AcquisitionResults(SerializationInfo info, StreamingContext context)
        {
            // Only the rate, the two counts and the data are stored; the total, the times and the
            // transition summary are rebuilt here.
            sampleRateHz = (int)info.GetValue("sampleRateHz", typeof(int));
            postTriggerSamples = (int)info.GetValue("postTriggerSamples", typeof(int));
            preTriggerSamples = (int)info.GetValue("preTriggerSamples", typeof(int));
            totalSamples = preTriggerSamples + postTriggerSamples;

            totalTime = (double)totalSamples / sampleRateHz;
            postTriggerTime = (double)postTriggerSamples / sampleRateHz;
            preTriggerTime = (double)preTriggerSamples / sampleRateHz;

            data = (CompressedDataSource)info.GetValue("data", typeof(CompressedDataSource));

            transitionData = new TransitionData(data);
        }

        //NOTE: added for serializable
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("sampleRateHz", this.sampleRateHz);
            info.AddValue("postTriggerSamples", postTriggerSamples);
            info.AddValue("preTriggerSamples", preTriggerSamples);
            info.AddValue("data", data);
        }

        public int SampleRateHz
        {
            get
            {
                return sampleRateHz;
            }
        }

        public int PostTriggerSamples
        {
            get
            {
                return postTriggerSamples;
            }
        }


        public int PreTriggerSamples
        {
            get
            {
                return preTriggerSamples;
            }
        }


        public int TotalSamples
        {
            get
            {
                return totalSamples;
            }
        }

        public double TotalTimeS
        {
            get
            {
                return totalTime;
            }
        }

        

        public double PreTriggerTimeS
        {
            get
            {
                return preTriggerTime;
            }
        }

        public double PostTriggerTimeS
        {
            get
            {
                return postTriggerTime;
            }
        }


        public double PreRender()
        {
            return transitionData.PreRender();
        }

        /// <summary>
        /// Searches toward lower indices for the nearest sample whose masked value differs from the
        /// one at startingIndex. It scans the rest of the starting chunk, skips quiet chunks by
        /// their transition bytes, then scans the first flagged chunk; it returns false if no
        /// flagged chunk exists.
        /// </summary>
        public bool FindNextLeftEdge(int startingIndex, int mask, ref int leftEdgeIndex)
        {
            int chunkSize = transitionData.ChunkSize;

            int startingChunk = startingIndex / chunkSize;
            int startingByte = data[startingIndex];

            //Check rest of current chunk   
            if (CheckRegionForLeftEdge(startingByte, startingIndex, startingChunk * chunkSize, mask, ref leftEdgeIndex))
            {
                return true;
            }

            int leftChunkIndex;
            if (!CheckChunksForLeftEdge(startingChunk - 1, mask, out leftChunkIndex))
            {
                return false;
            }

            // The region scan starts one below its start index, so using the first index of the
            // next chunk covers the chunk's own last sample: chunk 2 scans 12287 down to 8192.
            int leftStart = ((leftChunkIndex + 1) * chunkSize);
            int leftEnd = (leftChunkIndex * chunkSize);
            if (!CheckRegionForLeftEdge(startingByte, leftStart, leftEnd, mask, ref leftEdgeIndex))
            {
                // A transition byte can be set by the samples just outside the block, so the
                // sample after the block and then the one before it are checked; if neither
                // differs, it throws with the region details.
                if ((mask & startingByte) != (mask & data[leftStart]))
                    leftEdgeIndex = leftStart;
                else if ((mask & startingByte) != (mask & data[leftEnd - 1]))
                    leftEdgeIndex = leftEnd - 1;
                else
                {
                    string exceptionMessage = "Exception details: ";
                    exceptionMessage += leftStart;
                    exceptionMessage += ",";
                    exceptionMessage += leftEnd;
                    exceptionMessage += ",";
                    exceptionMessage += mask;
                    exceptionMessage += ",";
                    exceptionMessage += leftEdgeIndex;

                    throw new Exception(exceptionMessage);
                }
            }

            return true;
        }


        /// <summary>
        /// Mirror of FindNextLeftEdge toward higher indices, scanning from startingIndex to the
        /// last index of its chunk before consulting later transition bytes.
        /// </summary>
        public bool FindNextRightEdge(int startingIndex, int mask, ref int rightEdgeIndex)
        {
            int chunkSize = transitionData.ChunkSize;

            int startingChunk = startingIndex / chunkSize;
            int startingByte = data[startingIndex];

            int lastIndexOfChunk = ((startingChunk + 1) * chunkSize) - 1;

            //Check rest of current chunk   
            if (CheckRegionForRightEdge(startingByte, startingIndex, lastIndexOfChunk, mask, ref rightEdgeIndex))
            {
                return true;
            }

            int rightChunkIndex;
            if (!CheckChunksForRightEdge(startingChunk + 1, mask, out rightChunkIndex))
            {
                return false;
            }

            // The scan includes its end index, so for chunk 3 it covers 12288 through 16384, the
            // first sample of the following chunk.
            int rightStart = (rightChunkIndex * chunkSize);
            int rightEnd = ((rightChunkIndex + 1) * chunkSize);
            // The scan starts one past the index given, so the chunk's first sample is scanned too.
            if (!CheckRegionForRightEdge(startingByte, rightStart - 1, rightEnd, mask, ref rightEdgeIndex))
            {
                // If the scan finds nothing, two indices inside the chunk are tested before it
                // throws with the region details.
                if ((mask & startingByte) != (mask & data[rightStart + 1]))
                    rightEdgeIndex = rightStart + 1;
                else if ((mask & startingByte) != (mask & data[rightEnd - 1]))
                    rightEdgeIndex = rightEnd - 1;
                else
                {
                    string exceptionMessage = "Exception details: ";
                    exceptionMessage += rightStart;
                    exceptionMessage += ",";
                    exceptionMessage += rightEnd;
                    exceptionMessage += ",";
                    exceptionMessage += mask;
                    exceptionMessage += ",";
                    exceptionMessage += rightEdgeIndex;

                    throw new Exception(exceptionMessage);
                }
            }

            return true;
        }


        /// <summary>
        /// Advances currentByte across the samples in [currentOffset, nextOffset). Each bit flips
        /// at most once: once it has flipped, graphByteMask clears it, so later samples or chunks
        /// cannot flip it back. Whole blocks use their transition bytes, and only the unaligned
        /// ends are read sample by sample.
        /// </summary>
        public void GetDisplayByteForRegion(int currentOffset, int nextOffset, ref int currentByte)
        {
            int chunkSize = transitionData.ChunkSize;

            int currentChunk = currentOffset / chunkSize;
            //NOTE: if the offset is not exactly on a transition chunk, only look at the full transition chunks contained within the region
            if (currentOffset % chunkSize != 0)
            {
                currentChunk++;
            }

            int startOfChunkBlock = currentChunk * chunkSize;
            // For a region inside a single block, such as 5000 to 6000, lastChunk becomes 1, the
            // block loop does not run, the head covers the whole region, and the tail starts at
            // 8192, so it reads nothing.
            int lastChunk = ((nextOffset - startOfChunkBlock) / chunkSize) + currentChunk - 1;

            int graphByteMask = 0xFF;

            //Get byte transitions that aren't aligned with transition chunk boundries
            GetRenderByteWithMaskPreserved(currentOffset, Math.Min(startOfChunkBlock, nextOffset), ref currentByte, ref graphByteMask);

            //Get all the transition chunks
            for (int i = currentChunk; i <= lastChunk; i++)
            {
                int chunkTransitions = transitionData[i];

                // Only bits that have not flipped yet can be toggled by this block's transitions.
                chunkTransitions &= graphByteMask;
                graphByteMask = graphByteMask & ~chunkTransitions;

                currentByte = currentByte ^ chunkTransitions;
            }

            //Get byte transitions that aren't aligned with transition chunk boundries
            currentOffset = (lastChunk + 1) * chunkSize;
            GetRenderByteWithMaskPreserved(currentOffset, nextOffset, ref currentByte, ref graphByteMask);
        }


        /// <summary>
        /// Walks the samples, comparing each new value with the display byte, and skips repeated
        /// values. It returns as soon as every masked bit has flipped.
        /// </summary>
        void GetRenderByteWithMaskPreserved(int currentOffset, int nextOffset, ref int currentGraphByte, ref int mask)
        {
            // No byte equals -1, so the first byte always differs and is compared against the
            // display byte, and nothing is read when the region is empty.
            int lastByte = -1;
            while (currentOffset < nextOffset)
            {
                int curByte = data[currentOffset];
                if (curByte == lastByte)
                {
                    currentOffset++;
                    continue;
                }

                lastByte = curByte;
                int graphTransitions = mask & (currentGraphByte ^ data[currentOffset]);

                //mark transitions that happened as already graphed
                mask = mask & ~graphTransitions;

                currentGraphByte = currentGraphByte ^ graphTransitions;

                currentOffset++;

                if (mask == 0)
                    return;
            }
        }

        /// <summary>
        /// Walks down from startingChunk to chunk 0, computing transition bytes on demand; a
        /// starting chunk of -1 returns false at once.
        /// </summary>
        bool CheckChunksForLeftEdge(int startingChunk, int mask, out int leftChunkIndex)
        {
            for (int i = startingChunk; i >= 0; i--)
            {
                int chunk = transitionData[i];

                if ((chunk & mask) != 0)
                {
                    leftChunkIndex = i;
                    return true;
                }
            }

            leftChunkIndex = 0;
            return false;
        }

        /// <summary>
        /// Walks up to the last transition entry; a start past it returns false without reading.
        /// </summary>
        bool CheckChunksForRightEdge(int startingChunk, int mask, out int rightChunkIndex)
        {
            int max = this.transitionData.Length - 1;
            for (int i = startingChunk; i <= max; i++)
            {
                int chunk = transitionData[i];

                if ((chunk & mask) != 0)
                {
                    rightChunkIndex = i;
                    return true;
                }
            }

            rightChunkIndex = 0;
            return false;
        }

        /// <summary>
        /// Scans from one past startIndex through endIndex inclusive, with endIndex clamped to the
        /// last sample; rightEdgeIndex is changed only on a hit.
        /// </summary>
        bool CheckRegionForRightEdge(int startingByte, int startIndex, int endIndex, int mask, ref int rightEdgeIndex)
        {
            if (endIndex >= this.data.Length)
                endIndex = this.data.Length - 1;

            startingByte &= mask;
            for (int i = (startIndex + 1); i <= endIndex; i++)
            {
                int curByte = data[i];
                curByte &= mask;

                if (curByte != startingByte)
                {
                    rightEdgeIndex = i;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans from one below startIndex down to endIndex inclusive; callers pass chunk-aligned
        /// ends, so it never goes below 0, and leftEdgeIndex is changed only on a hit.
        /// </summary>
        bool CheckRegionForLeftEdge(int startingByte, int startIndex, int endIndex, int mask, ref int leftEdgeIndex)
        {
            startingByte &= mask;
            for (int i = (startIndex - 1); i >= endIndex; i--)
            {
                int curByte = data[i];
                curByte &= mask;

                if (curByte != startingByte)
                {
                    leftEdgeIndex = i;
                    return true;
                }
            }

            return false;
        }
    }

    #endregion
}
