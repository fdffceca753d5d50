// Replacement for msenc.exe, the PS3 stream encoder tool that can't be had here. It hands the
// encoding on to lame as VBR between the given kbps, writing raw MP3 frames without a tag frame.
using System;

namespace msenc
{
    public class Program
    {
        static int Main(string[] args)
        {
            string input = null, output = null, minimum = null, maximum = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-in":
                        input = args[++i];
                        break;
                    case "-out":
                        output = args[++i];
                        break;
                    case "-mp3":
                        minimum = args[++i];
                        break;
                    case "-mp3vbr":
                        maximum = args[++i];
                        break;
                }
            }
            try
            {
                Lame.Run("-t -v -b " + minimum + " -B " + maximum + " \"" + input + "\" \"" + output + "\"");
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("msenc: " + e.Message);
                return 1;
            }
        }
    }
}
