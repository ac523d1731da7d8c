/*
 * Shows the application log in a window and offers basic support actions on it. The text is read
 * from LogService when the window loads and again on each Refresh click, and is not updated
 * otherwise. Other buttons open the log folder in the shell, save a copy through a save dialog, or
 * clear the log after a Yes/No confirmation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Dalmenix.Shop.Services;

namespace Dalmenix.Shop.Views
{
    public partial class SupportWindow : Window
    {
        public SupportWindow()
        {
            InitializeComponent();
            Loaded += (_, _) => RefreshLog();
        }

        private void RefreshLog()
        {
            LogText.Text = LogService.ReadAll();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshLog();

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // The folder is created first so the shell always gets an existing path to open;
            // CreateDirectory does nothing if the folder is already there.
            Directory.CreateDirectory(LogService.LogDirectory);
            // UseShellExecute = true makes the folder path open in the system's default handler
            // instead of being started as an executable.
            Process.Start(new ProcessStartInfo(LogService.LogDirectory) { UseShellExecute = true });
        }

        private void SaveCopy_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"dalmenix-support-{DateTime.Now:yyyyMMdd-HHmm}.log",
                Filter = "Logfil (*.log)|*.log|Tekstfil (*.txt)|*.txt"
            };

            // ShowDialog returns a nullable bool, and only true means the user chose a file;
            // Cancel gives false.
            if (dialog.ShowDialog(this) == true)
            {
                // A fresh read of the log is written here, not the text on screen, so entries
                // added since the last refresh are included.
                File.WriteAllText(dialog.FileName, LogService.ReadAll());
                MessageBox.Show("Logkopien er gemt.", "Support");
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Vil du rydde loggen?", "Ryd log",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            LogService.Clear();
            // Logging after Clear makes this entry the first line of the new log, and the refresh
            // that follows shows it.
            LogService.Info("Loggen blev ryddet af brugeren.");
            RefreshLog();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
