namespace Keyboard_Core.Interfaces
{
    /// <summary>
    /// One view of the backlight whatever keyboard is in use: a supported HID keyboard when one is
    /// connected, the built-in keyboard otherwise. Status values are those of BacklightLevelType
    /// (0 off, 1 level 1, 2 level 2, 3 auto); levels those of BacklightMaxLevelType.
    /// </summary>
    public interface IKeyboardBacklightAgent
    {
        bool GetNormalBacklightCapability();

        bool GetAutomaticBacklightCapability();

        bool GetKeyboardBackLightLevel(ref int level);

        bool GetKeyboardBackLightStatus(ref int status);

        bool SetKeyboardBacklightStatus(int status);
    }
}
