/*
 * One helper returns a DirectoryInfo for a path, creating the directory when it is absent. The
 * other leaves an empty file at a path, replacing any existing one.
 */
using System;
using System.IO;

namespace Effinator.Tasks
{
    public class LocalDirectory
    {
        public static DirectoryInfo Setup(String savePath)
        {
            DirectoryInfo directoryInfo;
            if (!Directory.Exists(savePath))
                directoryInfo = Directory.CreateDirectory(savePath);
            else
                directoryInfo = new DirectoryInfo(savePath);

            return directoryInfo;
        }
    }

    public class LocalFile
    {
        public static void Setup(String fullFileName)
        {
            if (File.Exists(fullFileName))
            {
                FileStream stream = File.Open(fullFileName, FileMode.Open);
                stream.Close();
                File.Delete(fullFileName);
            }

            // File.Create returns an open stream; closing it releases the handle so later writers
            // can open the file.
            File.Create(fullFileName).Close();
        }
    }
}
