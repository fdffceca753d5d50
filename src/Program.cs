/*
 * Runs WaveEncoder on the command-line arguments and sets exit code 0; any exception is written to
 * standard error and the "Audio Build" event log, and the exit code becomes -1.
 */
using System;
using audAssetBuilderCommon;
using System.Diagnostics;

namespace WaveEncoder
{
    public class Program
    {
        static void Main(string[] args)
        {
            try
            {
                WaveEncoder waveEncoder = new WaveEncoder(args);
                waveEncoder.Execute();
                Environment.ExitCode = 0;
            }
            catch (Exception exc)
            {
                Console.Error.WriteLine(exc.ToString());
                EventLog.WriteEntry("Audio Build", exc.ToString());
                Environment.ExitCode = -1;
                
            }
        }
    }
}
