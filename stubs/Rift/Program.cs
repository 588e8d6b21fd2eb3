// Stand-in for the game «Последний квартал» (Rift.exe), which cannot be had here:
// it only says that it stands in for the game and the folder it was started in.
using System;

static class Program
{
    static void Main()
    {
        Console.WriteLine("Rift.exe: stand-in for «Последний квартал», started in " + Environment.CurrentDirectory);
    }
}
