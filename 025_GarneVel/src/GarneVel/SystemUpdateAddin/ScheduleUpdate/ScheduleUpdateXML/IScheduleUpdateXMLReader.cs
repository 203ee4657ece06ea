namespace GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML
{
    /// <summary>
    /// The schedule file UpdateSchedule.xml of the addin (and the legacy plugin's copy).
    /// </summary>
    public interface IScheduleUpdateXMLReader
    {
        string UpdateScheduleXmlPath { get; }

        string GetUpdateScheduleXMLPluginPath();

        UpdateScheduleXMLData ReadXMLOrDefault(string xmlFile);

        bool UpdateXml(UpdateScheduleXMLData updateScheduleXMLData);

        void CreateXML(UpdateScheduleXMLData xmlData);
    }
}
