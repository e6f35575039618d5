#pragma warning disable CS8981 // the admin windows name it in lower case
namespace SystemDoctor.App.Resources;

public static class strings
{
}
