/*
 * Sets up one capture, reports each engine event on the console, and starts on the device if Init
 * found one, else on three generated channels. The main thread waits for done, which OnSuccess or
 * OnError sets, or for Enter, which stops the capture. Kept results are printed around the trigger
 * and searched for the next channel 0 edge. They are then saved to results.bin with
 * BinaryFormatter and read back to compare.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Logic;
using LogicInterfaceNamespace;

namespace Example
{
    /// <summary>
    /// Does the calling program's part: one capture, from the device when one is plugged in (a
    /// device.bin in the folder given), else simulated, then saves the results and loads them back.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The first argument names the folder searched for the device and given results.bin;
            // with none, the working directory is used.
            string folder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();

            Session session = new Session();
            session.logicSettings.SampleRateHz = 1000000;
            session.logicSettings.SamplesToCollectPreTrigger = 10000;
            session.logicSettings.SamplesToCollectPostTrigger = 20000;
            session.trigger[0] = TriggerCondition.RisingEdge;

            AcquisitionEngine engine = new AcquisitionEngine(session);
            ManualResetEvent done = new ManualResetEvent(false);
            ManualResetEvent enter = new ManualResetEvent(false);
            engine.OnConnect += delegate() { Console.WriteLine("connected"); };
            engine.OnDisconnect += delegate() { Console.WriteLine("disconnected"); };
            // Errors also set done, so the wait below ends on failure as well as on success.
            engine.OnError += delegate(USBErrorType error) { Console.WriteLine("error: " + error); done.Set(); };
            engine.OnStart += delegate() { Console.WriteLine("started, Enter stops"); };
            engine.OnTrigger += delegate(double filled) { Console.WriteLine("triggered, pre-trigger window filled: " + filled); };
            engine.OnProgress += delegate(double share) { Console.WriteLine("progress: " + share); };
            engine.OnSuccess += delegate() { Console.WriteLine("success"); done.Set(); };

            engine.Init(folder, false, false);
            if (engine.Connected)
            {
                engine.Start();
            }
            else
            {
                Console.WriteLine("no device in " + folder + ": simulating");
                // List position gives the channel. Channel 0 is low for samples 0 to 2499 and high
                // up to 4999, so it first rises at sample 2500 and falls again at 5000.
                engine.StartSimulation(new List<GenerateSimulatedDataDelegate> {
                    n => n % 5000 >= 2500,
                    n => n % 300 < 100,
                    n => n / 7 % 2 == 0 });
            }

            // ReadLine gives null when input ends, which leaves enter unset; the thread is
            // background so it doesn't keep the process running.
            new Thread(delegate() { if (Console.ReadLine() != null) enter.Set(); }) { IsBackground = true }.Start();
            if (WaitHandle.WaitAny(new WaitHandle[] { done, enter }) == 1)
            {
                bool triggered = engine.IsTriggered;
                // The capture may have ended between the wait and here, and the engine tests
                // expect Stop to throw when none is in progress.
                if (engine.InProgress)
                    engine.Stop();
                // Stopped before the trigger, the engine tests expect results to stay null, so
                // there is nothing to print or save.
                if (!triggered)
                {
                    Console.WriteLine("stopped before the trigger: nothing kept");
                    return;
                }
                // After the trigger a Stop ends in OnSuccess with the samples stored so far, or in
                // OnError, and either one sets done.
                done.WaitOne();
            }

            AcquisitionResults results = engine.results;
            if (results == null)
                return;

            Console.WriteLine("samples: " + results.TotalSamples + " (" + results.PreTriggerSamples + " before the trigger, "
                + results.PostTriggerSamples + " from it) at " + results.SampleRateHz + " Hz");
            Console.WriteLine("time: " + results.TotalTimeS + " s (" + results.PreTriggerTimeS + " s before the trigger, "
                + results.PostTriggerTimeS + " s from it)");
            // PreTriggerSamples is also the index in data of the first sample that met the
            // trigger.
            int trigger = results.PreTriggerSamples;
            for (int i = Math.Max(0, trigger - 3); i <= trigger + 3 && i < results.TotalSamples; i++)
                Console.WriteLine("sample " + (i - trigger) + " from the trigger: " + Convert.ToString(results.data[i], 2).PadLeft(8, '0'));
            int edge = 0;
            // Mask 1 looks at channel 0 only; edge receives the index of the first sample after
            // trigger whose channel 0 differs.
            if (results.FindNextRightEdge(trigger, 1, ref edge))
                Console.WriteLine("next edge on channel 0: " + (edge - trigger) + " samples after the trigger");
            else
                Console.WriteLine("no edge on channel 0 after the trigger");

            string path = Path.Combine(folder, "results.bin");
            BinaryFormatter formatter = new BinaryFormatter();
            using (FileStream file = File.Create(path))
                formatter.Serialize(file, results);
            AcquisitionResults loaded;
            using (FileStream file = File.OpenRead(path))
                loaded = (AcquisitionResults)formatter.Deserialize(file);

            bool same = loaded.TotalSamples == results.TotalSamples && loaded.PreTriggerSamples == results.PreTriggerSamples;
            for (int i = 0; same && i < results.TotalSamples; i++)
                same = loaded.data[i] == results.data[i];
            Console.WriteLine("saved to " + path + " and reloaded: " + (same ? "counts and samples match" : "they differ"));
        }
    }
}
