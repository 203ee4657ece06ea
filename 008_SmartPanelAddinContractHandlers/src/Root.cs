/*
 * Holds the string fields of plugin JSON replies that SmartAttentionAgent deserializes.
 */
namespace SmartPanelAddin.ContractHandlers
{
    public class Root
    {
        public string cmd { get; set; }
        public string status { get; set; }
        public string delay { get; set; }
        public string available { get; set; }
    }
}
