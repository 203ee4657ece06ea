namespace System.Windows
{
    /// <summary>
    /// Stand-in for WPF's System.Windows.FlowDirection (PresentationCore, which Mono lacks): the text direction a
    /// localized resource reads in.
    /// </summary>
    public enum FlowDirection
    {
        LeftToRight = 0,
        RightToLeft = 1,
    }
}
