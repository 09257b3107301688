// Stand-in for the self-extractor that the repair guide ships as. It carries the guide pages as
// embedded resources and, run as NetRepairGuide.exe -y -o"DIR", writes them to
// DIR/NetRepairGuide/<page>, overwriting pages that are already there as -y asks.
using System;
using System.IO;
using System.Reflection;

namespace NetRepairGuide
{
    static class Program
    {
        static int Main(string[] args)
        {
            string szOutDir = ".";
            foreach (string szArg in args)
            {
                if (szArg.StartsWith("-o"))
                {
                    szOutDir = szArg.Substring(2);
                }
            }

            string szGuideDir = Path.Combine(szOutDir, "NetRepairGuide");
            Directory.CreateDirectory(szGuideDir);
            Assembly tAssembly = Assembly.GetExecutingAssembly();
            foreach (string szPage in tAssembly.GetManifestResourceNames())
            {
                using (Stream tPage = tAssembly.GetManifestResourceStream(szPage))
                using (FileStream tFile = File.Create(Path.Combine(szGuideDir, szPage)))
                {
                    tPage.CopyTo(tFile);
                }
            }
            return 0;
        }
    }
}
