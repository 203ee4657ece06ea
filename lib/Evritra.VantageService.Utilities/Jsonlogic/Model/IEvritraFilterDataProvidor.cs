namespace Evritra.VantageService.Utilities.Jsonlogic.Model
{
    /// <summary>
    /// The facts a filter rule is evaluated against (its {"var": name} look-ups).
    /// </summary>
    public interface IEvritraFilterDataProvidor
    {
    }
}
