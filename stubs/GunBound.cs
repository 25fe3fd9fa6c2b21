// Stand-in for the game (GunBound.exe), which can't be had here: prints the ID, password and
// folder it was started with, stays up a few seconds as a game session would, then exits.
using System;
using System.Threading;

class GameStandIn
{
    static void Main(string[] args)
    {
        Console.WriteLine("Jogo iniciado com: " + string.Join(" ", args));
        Console.WriteLine("Pasta: " + Environment.CurrentDirectory);
        Thread.Sleep(8000);
        Console.WriteLine("Jogo encerrado.");
    }
}
