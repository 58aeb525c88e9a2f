using System;

namespace FenbeTra
{
    /// <summary>
    /// Points FileWriter at a file in the app's personal folder.
    /// </summary>
    public static class AndroidFileWriter
    {
        /// <summary>
        /// For example ("profileList", "json") gives "&lt;personal folder&gt;/profileList.json".
        /// </summary>
        public static void SetFilepath(string fileName, string fileType)
        {
            FileWriter.SetFilepath(Environment.SpecialFolder.Personal, fileName, fileType);
        }
    }
}
