namespace Tvt.Mapping
{
    /// <summary>One language of the mapping: the Windows code and the engine's language (LPS).</summary>
    public class Language
    {
        public string Code { get; set; }

        public string LPS { get; set; }
    }
}
