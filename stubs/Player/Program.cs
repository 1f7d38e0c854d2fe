// Stand-in for Unity's player executable: a thin shell around the player loop in the stubs library.
public static class Program
{
    public static int Main(string[] theArgs)
    {
        return 0;
    }
}
