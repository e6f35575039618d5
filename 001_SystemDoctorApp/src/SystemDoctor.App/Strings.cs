namespace SystemDoctor.App;

public static class Strings
{
    public const string steust = "Choose a folder to diagnose";
    public const string steusf = "Choose a file to diagnose";
    public const string steur = "Choose where File tools keeps its recovery folder";
}
