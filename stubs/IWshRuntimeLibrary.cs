// Stand-in for IWshRuntimeLibrary, the Windows Script Host Object Model: a COM type library of
// Windows that other systems lack. It holds only what MainWindow.CreateShortcut uses, and Save()
// writes a small text file at the shortcut's path naming its target and description.
namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Description { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }

        private class WshShortcut : IWshShortcut
        {
            private readonly string fullName;

            public WshShortcut(string fullName)
            {
                this.fullName = fullName;
            }

            public string TargetPath { get; set; }
            public string Description { get; set; }

            public void Save()
            {
                System.IO.File.WriteAllText(fullName, "TargetPath=" + TargetPath + "\r\nDescription=" + Description + "\r\n");
            }
        }
    }
}
