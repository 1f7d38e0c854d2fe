// Stand-in for SFB.StandaloneFileBrowser: no dialog is shown; the folder named by the environment
// variable VELRENO_FOLDER_DIALOG (the file named by VELRENO_FILE_DIALOG) is the user's answer,
// and without it the dialog is cancelled.
using System;

namespace SFB
{
    public static partial class StandaloneFileBrowser
    {
        public static string[] OpenFolderPanel(string title, string directory, bool multiselect)
        {
            string aFolder = Environment.GetEnvironmentVariable("VELRENO_FOLDER_DIALOG");
            return string.IsNullOrEmpty(aFolder) ? new string[0] : new[] { aFolder };
        }

        public static string[] OpenFilePanel(string title, string directory, string extension, bool multiselect)
        {
            string aFile = Environment.GetEnvironmentVariable("VELRENO_FILE_DIALOG");
            return string.IsNullOrEmpty(aFile) ? new string[0] : new[] { aFile };
        }
    }
}
