/*
 * Runs one scenario file through Host, writing to standard output. It returns 2 without a path and
 * 0 otherwise, even when lines report errors.
 */
using System;
using System.IO;

namespace IxsaVel.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <scenario file>");
                return 2;
            }

            var host = new Host(Console.Out);
            host.Load();
            host.RunAll(File.ReadAllLines(args[0]));
            return 0;
        }
    }
}
