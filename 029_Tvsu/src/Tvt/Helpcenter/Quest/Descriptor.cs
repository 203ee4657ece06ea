using System;

namespace Tvt.Helpcenter.Quest
{
    /// <summary>A package entry of the update catalogue: its descriptor's location and hash, and the catalogue it came from.</summary>
    public class Descriptor
    {
        public string Url { get; set; }
        public string Category { get; set; }
        public string SHA256 { get; set; }
        public string FileName { get; set; }
        public string FileDescription { get; set; }
        public string Version { get; set; }
        public string ReleaseDate { get; set; }
        public long Size { get; set; }
        public string Mode { get; set; }
        public string Source { get; set; }
    }

    /// <summary>No catalogue is there for this machine.</summary>
    public class CatalogNotFoundException : Exception
    {
        public CatalogNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>The catalogue's descriptor file can't be fetched or names no catalogue.</summary>
    public class CatalogDescNotFoundException : Exception
    {
        public CatalogDescNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>The catalogue's descriptor file is empty.</summary>
    public class CatalogDescEmptyException : Exception
    {
        public CatalogDescEmptyException(string message) : base(message)
        {
        }
    }

    /// <summary>The catalogue does not match its hash or can't be read.</summary>
    public class CatalogErrorException : Exception
    {
        public CatalogErrorException() : base("The catalog is not valid.")
        {
        }

        public CatalogErrorException(string message) : base(message)
        {
        }
    }
}
