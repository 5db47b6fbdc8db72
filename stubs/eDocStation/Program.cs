// STAND-IN for eDocStation.exe, the suite's main program, which is not part of this repository.
// It records the arguments it was started with, one a line, in eDocStation.args.txt beside
// itself and on standard output.
using System;
using System.IO;

namespace eDocStation
{
    static class Program
    {
        static void Main(string[] args)
        {
            string record = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eDocStation.args.txt");
            File.WriteAllLines(record, args);
            foreach (string arg in args)
                Console.WriteLine(arg);
        }
    }
}
