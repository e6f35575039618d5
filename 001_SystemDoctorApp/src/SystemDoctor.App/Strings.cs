namespace SystemDoctor.App;

public static class Strings
{
}
