namespace SmartInteractAddin.PayloadTypes.Toast
{
    /// <summary>Which toast is shown for which shell: message id, its registry state key, the shell's package and launch protocol.</summary>
    public class ToastMessageInfo
    {
        public string MsgId { get; set; }
        public string RegKeyPath { get; set; }
        public string AssociationApp { get; set; }
        public string AppUserModelId { get; set; }
        public string PackageFamilyName { get; set; }
        public string LaunchProtocol { get; set; }
    }
}
