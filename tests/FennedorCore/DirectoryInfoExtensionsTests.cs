using System;
using System.IO;
using System.Linq;
using Fennedor.Helpers;
using Xunit;

namespace Fennedor.Tests.FennedorCore
{
    // 008's DirectoryInfoExtensions (linked source) on a temp folder tree.
    public class DirectoryInfoExtensionsTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "fennedor-core-" + Guid.NewGuid().ToString("N"));
        private readonly DirectoryInfo source;

        public DirectoryInfoExtensionsTests()
        {
            source = Directory.CreateDirectory(Path.Combine(root, "src"));
            File.WriteAllText(Path.Combine(source.FullName, "a.txt"), new string('a', 100));
            Directory.CreateDirectory(Path.Combine(source.FullName, "sub"));
            File.WriteAllText(Path.Combine(source.FullName, "sub", "b.txt"), new string('b', 50));
            File.WriteAllText(Path.Combine(source.FullName, "sub", "c.dat"), new string('c', 25));
        }

        public void Dispose()
        {
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        [Fact]
        public void CopyTo_Recursive_CopiesTreeOverwritesAndKeepsExtraFiles()
        {
            var target = Path.Combine(root, "dst");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "a.txt"), "old");
            File.WriteAllText(Path.Combine(target, "extra.txt"), "keep");

            source.CopyTo(target, true);

            Assert.Equal(new string('a', 100), File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal(new string('b', 50), File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
            Assert.True(File.Exists(Path.Combine(target, "extra.txt")));
        }

        [Fact]
        public void CopyTo_NotRecursive_CopiesTopFilesOnly_MissingSourceThrows()
        {
            var target = Path.Combine(root, "flat");

            source.CopyTo(target, false);

            Assert.True(File.Exists(Path.Combine(target, "a.txt")));
            Assert.False(Directory.Exists(Path.Combine(target, "sub")));
            Assert.Throws<DirectoryNotFoundException>(() => new DirectoryInfo(Path.Combine(root, "none")).CopyTo(target, true));
        }

        [Fact]
        public void FindFiles_AndGetDirectorySize_IncludeSubfolders()
        {
            Assert.Equal(new[] { "a.txt", "b.txt" }, source.FindFiles("*.txt").Select(f => f.Name).OrderBy(n => n));
            Assert.Equal(new[] { "a.txt" }, source.FullName.FindFiles("*.txt", false).Select(f => f.Name));
            Assert.Equal(175D, source.GetDirectorySize());
        }

        [Fact]
        public void Clear_EmptiesFolderButKeepsIt()
        {
            source.Clear();

            Assert.True(source.Exists);
            Assert.Empty(source.GetFileSystemInfos());
        }
    }
}
