// Stand-in for Unity's player executable: a thin shell around the player loop in the stubs library.
using System;
using UnityEngine;

public static class Program
{
    public static int Main(string[] theArgs)
    {
        return PlayerHost.Run(typeof(TTMainScene).Assembly, TTMainScene.Load, Console.In);
    }
}
