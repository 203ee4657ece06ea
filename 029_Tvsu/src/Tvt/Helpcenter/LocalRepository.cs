namespace Tvt.Helpcenter
{
    /// <summary>Update repositories in local or network folders.</summary>
    public static class LocalRepository
    {
        /// <summary>Told each folder a search looks in.</summary>
        public delegate void searchingFolderDelegate(string folder);
    }
}
