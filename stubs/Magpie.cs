// Stand-in for the upscaler (Magpie\Magpie.exe in the game folder), a Windows program that can't run
// here: prints the scaling index it was started with and runs until it is stopped.
using System;
using System.Threading;

class UpscalerStandIn
{
    static void Main(string[] args)
    {
        Console.WriteLine("Upscaler iniciado com o modo de escala " + string.Join(" ", args));
        Thread.Sleep(Timeout.Infinite);
    }
}
