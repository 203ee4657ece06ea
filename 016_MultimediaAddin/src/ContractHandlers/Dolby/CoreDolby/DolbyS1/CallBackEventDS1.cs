using DDPASL;

namespace MultimediaAddin.ContractHandlers.Dolby.CoreDolby.DolbyS1
{
    /// <summary>
    /// The change-notification sink DS1Access registers with the DS1 engine.
    /// </summary>
    class CallBackEventDS1 : IDolbyDS1APICallback
    {
    }
}
