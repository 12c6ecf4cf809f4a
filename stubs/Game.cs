// Stand-in for the game: the launcher starts it once installed; it says that it ran, and in which folder.
using System;
using System.IO;

internal static class Game
{
    private static void Main()
    {
        Console.WriteLine("Заглушка игры запущена в " + Directory.GetCurrentDirectory());
    }
}
