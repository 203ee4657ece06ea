namespace Evritra.VantageService.Utilities.Jsonlogic.Model
{
    /// <summary>
    /// This machine's facts (<see cref="DefaultFilterDataDict"/>) as the data source of filter rules.
    /// </summary>
    public class DefaultFilterData : DefaultFilterDataDict, IEvritraFilterDataProvidor
    {
    }
}
