using System.IO;
using System.IO.Abstractions;

namespace DaltaRen.Shared.Infrastructure.Extensions
{
    public static class FileExtensions
    {
        public static void RemoveAttributes(this IFile file, string path, FileAttributes attributes)
        {
            file.SetAttributes(path, file.GetAttributes(path) & ~attributes);
        }

        public static void CreateOrOverwrittenFile(this IFile file, string path, byte[] content)
        {
            file.WriteAllBytes(path, content);
        }
    }
}
