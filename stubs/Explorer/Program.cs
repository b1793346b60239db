// Stand-in for Windows' explorer.exe: prints the folder it is asked to show and the files in it.
using System;
using System.IO;

namespace Explorer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string folder = string.Join(" ", args);
            if (!Directory.Exists(folder))
            {
                Console.WriteLine("explorer: no folder '{0}'", folder);
                return 1;
            }
            Console.WriteLine("explorer: {0}", folder);
            foreach (string file in Directory.GetFileSystemEntries(folder))
            {
                Console.WriteLine("  {0}", Path.GetFileName(file));
            }
            return 0;
        }
    }
}
