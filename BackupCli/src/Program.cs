/*
 * Reads command-line arguments, and for a first argument of /c or /C followed by exactly two more,
 * calls APIWrapper.CopyFile with false and those two as source and target.
 */
using System;
using System.Collections.Generic;
using BackupLib;

namespace BackupCli
{
    class Program
    {
        static void Main(string[] args)
        {
            List<string> arguments = new List<string>(args);
            // With no arguments the program exits silently, which also keeps arguments[0] below
            // from throwing.
            if (arguments.Count == 0)
            {
                return;
            }
            switch (arguments[0])
            {
                case "/c": // kopiere 
                case "/C":
                    // The switch, source and target make three entries; "/c a.txt b.txt" gives
                    // Count 3, while any other count only prints the message.
                    if (arguments.Count == 3)
                    {
                        APIWrapper.CopyFile(false, arguments[1], arguments[2]); // kopiere z.B. Quelle.txt Ziel.txt
                    }
                    else
                    {
                        Console.WriteLine("Falsche Paramterzahl");
                    }
                    break;

                // Unknown switches are ignored without output.
                default:
                    break;
            }
        }
    }
}
