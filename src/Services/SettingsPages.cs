/*
 * Settings page indices from 0 to 6; Last equals Import, the highest index.
 */
namespace SpeakLord.Services;

public static class SettingsPages
{
    public const int Modes = 0;

    public const int Audio = 1;

    public const int Api = 2;

    public const int General = 3;

    public const int Speakers = 4;

    public const int History = 5;

    public const int Import = 6;

    public const int Last = Import;
}
