namespace Tvt.Helpcenter.LocalRepository
{
    /// <summary>Told each folder (or server) a search looks in.</summary>
    public delegate void searchingFolderDelegate(string folder);
}
