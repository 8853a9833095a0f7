// The updater published in catalog.json (built to updater.exe by mcs): it only says that it ran.
class Updater
{
    /// <summary>
    /// The test that starts this updater looks for this exact line.
    /// </summary>
    static void Main()
    {
        System.Console.WriteLine("Flip Printing Software AutoUpdater 2.0 started");
    }
}
