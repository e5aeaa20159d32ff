/*
 * A three-step setup wizard that downloads a zip archive, installs its files into a chosen folder,
 * registers an uninstall entry and creates shortcuts. The grids tabDownload, tabInstall and
 * tabFinish act as pages, and switchTab shows one at a time. Next on the first page calls
 * beginDownload, which starts an asynchronous download into a temp file. The completion handler
 * then extracts, copies, cleans up, writes the registry entry and makes shortcuts. The static
 * fields hold the running download and the temp paths between these steps, and txtPath.Text is
 * read again at completion time as the install folder.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Forms;
using System.Net;
using IWshRuntimeLibrary;

namespace SimpleSetup
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public const string AppName = "SimpleDownloader";
        /// <summary>
        /// The assembly's product name is used both as the install folder name and as the name of
        /// the executable launched on finish.
        /// </summary>
        public static string ProductName = System.Windows.Forms.Application.ProductName;
        /// <summary>
        /// Holds the one download in progress, so beginDownload can refuse to start a second one
        /// while IsBusy is true.
        /// </summary>
        public static WebClientEx CurrentDownload;
        public static string TempFile;
        public static string TempDir;

        public MainWindow()
        {
            InitializeComponent();

            // Default install folder, for example the Program Files folder plus "\" plus
            // ProductName.
            txtPath.Text = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "\\" + ProductName;
        }

        private void txtPath_LostFocus(object sender, RoutedEventArgs e)
        {
            // Trailing backslashes are removed because later code appends "\" itself. For example,
            // "C:\Apps\Foo\" becomes "C:\Apps\Foo".
            txtPath.Text = txtPath.Text.TrimEnd('\\').Trim();
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();

            dlg.Description = "A directory named \"" + ProductName + "\" containing the application files will be created under your selection.";

            // Preselects the parent of the current path when the path ends in ProductName. For
            // example, with ProductName "Foo", "C:\Apps\Foo" checks that "C:\Apps\" exists and
            // then selects "C:\Apps". Otherwise the current path is used if it exists, and Program
            // Files is the fallback.
            if (txtPath.Text.EndsWith(ProductName) && System.IO.Directory.Exists(txtPath.Text.Substring(0, txtPath.Text.Length - ProductName.Length)))
                dlg.SelectedPath = (txtPath.Text.Substring(0, txtPath.Text.Length - ProductName.Length - 1));
            else if (System.IO.Directory.Exists(txtPath.Text))
                dlg.SelectedPath = txtPath.Text;
            else
                dlg.SelectedPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);

            DialogResult result = dlg.ShowDialog();

            if (result == System.Windows.Forms.DialogResult.OK)
            {
                // The dialog returns the parent folder, so ProductName is appended unless it is
                // already there. Picking "C:\Apps" gives "C:\Apps\Foo", while picking
                // "C:\Apps\Foo" keeps it unchanged.
                if (dlg.SelectedPath.EndsWith(ProductName))
                {
                    txtPath.Text = dlg.SelectedPath;
                }
                else
                {
                    txtPath.Text = dlg.SelectedPath + "\\" + ProductName;
                }
            }
        }

        private void btn1back_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btn1next_Click(object sender, RoutedEventArgs e)
        {
            // The install page is shown before the download starts, so its progress bar and status
            // text are visible from the first progress event.
            switchTab(tabInstall);
            beginDownload();
        }

        private void btn2back_Click(object sender, RoutedEventArgs e)
        {
            // Going back does not cancel a running download. Pressing Next again is ignored by
            // beginDownload while the download is busy.
            switchTab(tabDownload);
        }

        private void btn2next_Click(object sender, RoutedEventArgs e)
        {
            switchTab(tabFinish);
        }

        private void btn3next_Click(object sender, RoutedEventArgs e)
        {
            if (LaunchOnComplete.IsChecked == true)
            {
                // Runs ProductName.exe from the install folder, so the downloaded archive is
                // expected to contain an executable with that name.
                System.Diagnostics.Process.Start(txtPath.Text + "\\" + ProductName + ".exe");
            }
            this.Close();
        }

        /// <summary>
        /// All three pages are hidden before the requested one is shown, so exactly one page is
        /// visible afterward.
        /// </summary>
        private void switchTab(Grid Tab)
        {
            tabDownload.Visibility = Visibility.Hidden;
            tabInstall.Visibility = Visibility.Hidden;
            tabFinish.Visibility = Visibility.Hidden;

            Tab.Visibility = Visibility.Visible;
        }

        private void Donate_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Donate();
        }

        private void Donate_TouchUp(object sender, System.Windows.Input.TouchEventArgs e)
        {
            Donate();
        }

        private void Donate()
        {
            System.Diagnostics.Process.Start("https://www.paypal.com/cgi-bin/webscr?cmd=_s-xclick&hosted_button_id=YOUR_BUTTON_ID");
        }

        private void beginDownload()
        {
            
            if (CurrentDownload != null && CurrentDownload.IsBusy)
                return;
            // A fresh client is created for each attempt, so handlers from an earlier attempt stay
            // on the old instance.
            CurrentDownload = new WebClientEx();
            Uri DownloadUri = new Uri(Properties.Settings.Default.DownloadUrl);
            // Handlers are attached before DownloadFileAsync starts, so no event is missed. They
            // update controls directly, which works because WebClient raises them through the
            // synchronization context of the thread that started the download.
            CurrentDownload.DownloadFileCompleted += CurrentDownload_DownloadFileCompleted;
            CurrentDownload.DownloadProgressChanged += CurrentDownload_DownloadProgressChanged;
            // GetTempFileName creates an empty file and returns its path, and the download then
            // overwrites that file.
            TempFile = System.IO.Path.GetTempFileName();
            installProgress.Visibility = Visibility.Visible;
            CurrentDownload.DownloadFileAsync(DownloadUri, TempFile);
        }

        private void CurrentDownload_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            installText.Text = "Downloading application files: " + e.BytesReceived + "/" + e.TotalBytesToReceive;
            installProgress.Maximum = e.TotalBytesToReceive;
            installProgress.Value = e.BytesReceived;
        }

        private void CurrentDownload_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            installProgress.Visibility = Visibility.Hidden;
            // On failure the partial temp file is deleted and installation stops, leaving the
            // error message on the install page.
            if (e.Error != null)
            {
                installText.Text += "\r\nDownload failed: " + e.Error.Message;
                System.IO.File.Delete(TempFile);
                return;
            }
            installText.Text += "\r\nExtracting files...";
            // A fixed temp subfolder is deleted first, because ZipFile.ExtractToDirectory throws
            // if a file it extracts already exists.
            TempDir = System.IO.Path.GetTempPath() + "\\SimpleDownloader";
            if (Directory.Exists(TempDir))
                Directory.Delete(TempDir, true);
            ZipFile.ExtractToDirectory(TempFile, TempDir);
            installText.Text += "\r\nCopying files...";
            if (!Directory.Exists(txtPath.Text))
                Directory.CreateDirectory(txtPath.Text);
            // Only the archive's top-level files and its icons subfolder are copied, and existing
            // files are overwritten. Any other subfolders in the archive are not installed.
            foreach (string file in Directory.GetFiles(TempDir))
            {
                System.IO.File.Copy(file, System.IO.Path.Combine(txtPath.Text, System.IO.Path.GetFileName(file)), true);
            }
            if (!Directory.Exists(txtPath.Text + "\\icons"))
                Directory.CreateDirectory(txtPath.Text + "\\icons");
            foreach (string file in Directory.GetFiles(TempDir + "\\icons"))
            {
                System.IO.File.Copy(file, System.IO.Path.Combine(txtPath.Text + "\\icons", System.IO.Path.GetFileName(file)), true);
            }
            installText.Text += "\r\nCleaning up temp files...";
            if (System.IO.File.Exists(TempFile))
                System.IO.File.Delete(TempFile);
            if (Directory.Exists(TempDir))
                Directory.Delete(TempDir, true);

            installText.Text += "\r\nAdding uninstall information...";
            // Writing under HKEY_LOCAL_MACHINE needs administrative rights. CreateSubKey opens the
            // key if it exists, so reinstalling overwrites the values.
            string uninstallRegistryName = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\SimpleDownloader";
            Microsoft.Win32.RegistryKey uninstallKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(uninstallRegistryName);
            uninstallKey.SetValue("DisplayName", AppName);
            // The path is quoted so install folders containing spaces still work as a command
            // line.
            uninstallKey.SetValue("UninstallString", "\"" + txtPath.Text + "\\Uninstall.exe\"");
            uninstallKey.Close();
            // Each chosen location gets two shortcuts, one for AppName.exe and one for
            // SimpleViewer.exe.
            if (chkStartMenu.IsChecked == true || chkDesktop.IsChecked == true)
            {
                installText.Text += "\r\nCreating Shortcuts...";
                // "All users" uses the common Start Menu and Desktop, "current user" uses the
                // per-user ones, and if neither radio button is checked no shortcuts are made.
                if (radLnkAll.IsChecked == true)
                {
                    if (chkStartMenu.IsChecked == true)
                    {
                        CreateShortcut(System.Environment.SpecialFolder.CommonStartMenu, AppName);
                        CreateShortcut(System.Environment.SpecialFolder.CommonStartMenu, "SimpleViewer");
                    }
                    if (chkDesktop.IsChecked == true)
                    {
                        CreateShortcut(System.Environment.SpecialFolder.CommonDesktopDirectory, AppName);
                        CreateShortcut(System.Environment.SpecialFolder.CommonDesktopDirectory, "SimpleViewer");
                    }
                }
                else if (radLnkCurrent.IsChecked == true)
                {
                    if (chkStartMenu.IsChecked == true)
                    {
                        CreateShortcut(System.Environment.SpecialFolder.StartMenu, AppName);
                        CreateShortcut(System.Environment.SpecialFolder.StartMenu, "SimpleViewer");
                    }
                    if (chkDesktop.IsChecked == true)
                    {
                        CreateShortcut(System.Environment.SpecialFolder.DesktopDirectory, AppName);
                        CreateShortcut(System.Environment.SpecialFolder.DesktopDirectory, "SimpleViewer");
                    }
                }
            }
            installText.Text += "\r\n\r\nInstallation complete!";
        }

        /// <summary>
        /// Builds a .lnk path from a special folder and an exe name. Start Menu shortcuts go into
        /// its Programs subfolder, for example the Start Menu path plus "\Programs\Foo.lnk", while
        /// desktop shortcuts go directly into the folder. Any existing shortcut is deleted first,
        /// and the target is ExeName.exe in the install folder, quoted.
        /// </summary>
        public void CreateShortcut(Environment.SpecialFolder Folder, string ExeName)
        {
            string folderAppend = "\\";

            if (Folder == Environment.SpecialFolder.StartMenu || Folder == Environment.SpecialFolder.CommonStartMenu)
                folderAppend = "\\Programs\\";

            string shortcutLocation = Environment.GetFolderPath(Folder) + folderAppend + ExeName + ".lnk";

            if (System.IO.File.Exists(shortcutLocation))
                System.IO.File.Delete(shortcutLocation);

            WshShell shell = new WshShell();

            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutLocation); // Create the shortcut

            shortcut.TargetPath = "\"" + txtPath.Text + "\\" + ExeName + ".exe\"";
            shortcut.Description = "Launch " + ExeName + "!";
            shortcut.Save(); // Save the shortcut at the specified location      
        }

        /// <summary>
        /// Shared handler for the install-location radio buttons. It can fire while the XAML is
        /// still loading, before txtPath is assigned, hence the null check. Choosing "custom"
        /// enables the path box and the shortcut-scope choice. Choosing "common" sets Program Files
        /// with all-users shortcuts, and choosing "user" sets LocalApplicationData with
        /// current-user shortcuts.
        /// </summary>
        private void Toggle_RadioButton_InstallAt(object sender, RoutedEventArgs e)
        {
            if (txtPath == null)
                return;

            txtPath.IsEnabled = (bool)InstallAtCustom.IsChecked;
            radLnkAll.IsEnabled = (bool)InstallAtCustom.IsChecked;
            radLnkCurrent.IsEnabled = (bool)InstallAtCustom.IsChecked;

            if (InstallAtCommon.IsChecked == true)
            {
                txtPath.Text = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + "\\" + ProductName;
                radLnkAll.IsChecked = true;
            }
            else if (InstallAtUser.IsChecked == true)
            {
                txtPath.Text = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\" + ProductName;
                radLnkCurrent.IsChecked = true;
            }
        }
    }
}
