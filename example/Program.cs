// The host's part, as the program that creates the COM object plays it: it serves the progress
// pipe, writes the stamping parameters to the temp folder and calls the library.
//   <pdf> <parameters.json> file <certificate> <key>
//   <pdf> <parameters.json> ukey <device> <application> <container> <pin> [byukey]
// A line "stop" on standard input calls StopPDFStamp.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using ElmeTra;

class Program
{
    static void Main(string[] args)
    {
        bool file = args.Length == 5 && args[2] == "file";
        bool ukey = (args.Length == 7 || args.Length == 8) && args[2] == "ukey";
        if (!file && !ukey)
        {
            Console.Error.WriteLine("usage: <pdf> <parameters.json> file <certificate> <key>");
            Console.Error.WriteLine("       <pdf> <parameters.json> ukey <device> <application> <container> <pin> [byukey]");
            Environment.Exit(2);
        }
        File.Copy(args[1], Path.GetTempPath() + "\\signpdfparameter.txt", true);

        NamedPipeServerStream pipe = new NamedPipeServerStream("stamppdfnamedpipe", PipeDirection.In);
        Thread reader = new Thread(() =>
        {
            pipe.WaitForConnection();
            byte[] block = new byte[4096];
            try
            {
                while (true)
                {
                    pipe.ReadExactly(block);
                    Console.WriteLine("progress: " + Encoding.Unicode.GetString(block).TrimEnd('\0'));
                }
            }
            catch (EndOfStreamException)
            {
            }
        });
        reader.IsBackground = true;
        reader.Start();

        StamperManager manager = new StamperManager();
        Thread input = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "stop")
                {
                    manager.StopPDFStamp();
                }
            }
        });
        input.IsBackground = true;
        input.Start();

        int stamped = 0;
        string error;
        if (file)
        {
            int ret = manager.Init("", "", "", args[3], args[4], out error);
            Console.WriteLine("Init: " + ret + " " + error);
            if (ret == 1)
            {
                stamped = manager.DoStampToFile(args[0], out error);
                Console.WriteLine("DoStampToFile: " + stamped + " " + error);
            }
        }
        else
        {
            int ret = manager.InitUKey(args[3], args[4], args[5], args[6]);
            Console.WriteLine("InitUKey: " + ret);
            if (ret == 0 && args.Length == 8 && args[7] == "byukey")
            {
                stamped = manager.DoStampToFileByUKey(args[0], out error);
                Console.WriteLine("DoStampToFileByUKey: " + stamped + " " + error);
            }
            else if (ret == 0)
            {
                stamped = manager.DoStampToFile(args[0], out error);
                Console.WriteLine("DoStampToFile: " + stamped + " " + error);
            }
            manager.UninitUKey();
        }
        // The library's writer thread never ends; give it a moment to send the last message.
        Thread.Sleep(500);
        Environment.Exit(stamped == 1 ? 0 : 1);
    }
}
