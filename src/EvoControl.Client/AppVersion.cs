/*
 * Holds the client's version as one compile-time string constant.
 */
namespace EvoControl.Client;

public static class AppVersion
{
    public const string Current = "0.2.1";
}
