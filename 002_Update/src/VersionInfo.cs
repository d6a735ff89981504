/*
 * Holds one version's number, content text and list of UpdateFile entries, each through a get/set
 * property over a private field.
 */
using System.Collections.Generic;

namespace Update
{
    public class VersionInfo
    {
        private string versionNumber;
        private string versioContent;
        private List<UpdateFile> updateFiles;

        public string Number
        {
            get { return versionNumber; }
            set { versionNumber = value; }
        }

        public string Content
        {
            get { return versioContent; }
            set { versioContent = value; }
        }

        /// <summary>
        /// The getter hands back the stored list itself and stays null until assigned.
        /// </summary>
        public List<UpdateFile> Files
        {
            get { return updateFiles; }
            set { updateFiles = value; }
        }
    }
}
