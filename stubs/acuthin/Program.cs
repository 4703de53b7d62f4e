// Stand-in for the acuthin thin client that i21Launcher opens as a screen; not the real client.
// It carries a version of its own (acuthin.csproj) for getacuversion to read, prints its arguments,
// and stays open until its standard input ends or it is killed.
using System;

namespace acuthin
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("acuthin " + string.Join(" ", args));
            while (Console.In.ReadLine() != null) { }
        }
    }
}
