using QuadeLia.InspectClient.Libs;
using System;
using System.IO;
using System.Threading;

namespace QuadeLia.InsepectClient
{
    /// <summary>
    /// Analyses the top-level PDF files of the hot folder (HotfolderPath in t_base_var) one at a
    /// time on a background thread, and moves each analysed file into its image output folder.
    /// </summary>
    public class FileMonitor
    {
        private SqliteSvr sqlitesvr = new SqliteSvr();

        /// <summary>
        /// Full path, as Directory.GetFiles gives it, of the file being analysed.
        /// </summary>
        public string CurrentFile { get; private set; }

        /// <summary>
        /// Percent of the current file's pages done.
        /// </summary>
        public int CurrentProgress { get; private set; }

        public void Start()
        {
            new Thread(Run) { IsBackground = true }.Start();
        }

        private void Run()
        {
            while (true)
            {
                try
                {
                    object o = sqlitesvr.GetSingle("select [value] from t_base_var where [key]='HotfolderPath'");
                    if (o != null && Directory.Exists(o.ToString()))
                    {
                        foreach (var item in Directory.GetFiles(o.ToString(), "*.pdf", SearchOption.TopDirectoryOnly))
                        {
                            Analyse(item);
                        }
                    }
                }
                catch (Exception) { }
                Thread.Sleep(1000);
            }
        }

        private void Analyse(string file)
        {
            CurrentProgress = 0;
            CurrentFile = file;
            try
            {
                using (FileContent fc = new FileContent() { FileName = file })
                {
                    fc.OnFileProcess += (sender, process) => CurrentProgress = process;
                    fc.Analysis(true);
                    Directory.CreateDirectory(fc.ImageOutputPath);
                    string target = Path.Combine(fc.ImageOutputPath, Path.GetFileName(file));
                    if (File.Exists(target))
                    {
                        File.Delete(target);
                    }
                    File.Move(file, target);
                }
            }
            finally
            {
                CurrentFile = null;
            }
        }
    }
}
