/*
 * Holds a single static, publicly settable flag marking whether a download has completed.
 */
namespace  ValdeRel.ContractHandlers
{

    public static class MyDLLState
    {
        public static bool DownloadCompleted { get; set; }
    }
}
