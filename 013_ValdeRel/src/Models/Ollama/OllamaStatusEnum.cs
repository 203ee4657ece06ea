/*
 * Status codes grouped by tens: deployment states below 10, download states from 10, and run
 * states from 20.
 */
namespace ValdeRel.Models.Ollama
{
    public enum OllamaStatusEnum
    {
        Unknown = 0,
        NotDeployed = 1,
        Deployed = 2,
        Deploying = 3,
        DeployError = 4,
        
        Downloading = 10,
        DownloadFinished = 11,
        DownloadError = 12,

        Running = 20,
        Stoped = 21,
    }
}
