/*
 * Carries serializable client launch settings: the constructor turns the splash screen on and sets
 * the four connection strings to empty rather than null, leaving the other members at their type
 * defaults.
 */
using System;

namespace Obnevio.ClientAutomation
{
    [Serializable]
    public class LaunchOptions
    {
        public LaunchOptions()
        {
            this.ShowSplashScreen = true;
            this.ServerName = "";
            this.RepositoryName = "";
            this.UserName = "";
            this.Password = "";
        }

        public bool ShowSplashScreen { get; set; }
        public bool HiddenWindow { get; set; }

        public string ServerName { get; set; }
        public string RepositoryName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// The constructor leaves these at 0 and false.
        /// </summary>
        public int InitialFolderId { get; set; }
        public bool MakeFolderRoot { get; set; }

        public WindowPosition Position { get; set; }
    }
}
