// Stand-in for the game client that the patch host hands out (the game itself is not here):
// it says that it started, and exits.
using System;

static class Program
{
    static void Main()
    {
        Console.WriteLine("Stand-in game client started.");
    }
}
