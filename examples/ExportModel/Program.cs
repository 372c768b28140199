using System;
using Autodesk.Navisworks.Api;

namespace ExportModel
{
    /// <summary>
    /// Does the host's part: loads the model files named on the command line into a fresh
    /// document and runs the add-in's command on it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: ExportModel <model file>...");
                return 1;
            }

            Document document = new Document();
            foreach (string file in args)
            {
                document.AppendFile(file);
            }
            Application.ActiveDocument = document;

            return new TaldaRia.TaldaRia().Execute();
        }
    }
}
