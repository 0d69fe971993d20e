using System.IO;

namespace Norvirex.IO
{
    public enum BrFileMode
    {
        OpenOrCreate
    }

    /// <summary>
    /// A file the imaging classes read or write.
    /// </summary>
    public interface IBrFileInfo
    {
        string GetAbsolutePath();
        Stream Open(BrFileMode mode);
    }

    /// <summary>
    /// A file at a path.
    /// </summary>
    public class BrFileInfo : IBrFileInfo
    {
        private readonly string path;

        public BrFileInfo(string path)
        {
            this.path = path;
        }

        public string GetAbsolutePath()
        {
            return Path.GetFullPath(path);
        }

        public Stream Open(BrFileMode mode)
        {
            return new FileStream(GetAbsolutePath(), FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }
    }
}
