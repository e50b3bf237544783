/*
 * Chooses the startup window from the first command-line argument, after the static constructor
 * has unpacked the embedded libraries.
 */
using System;
using System.IO;
using System.Windows;

namespace svgViewer
{
    public partial class App : Application
    {
        /// <summary>
        /// Unpacks the embedded WebView2 libraries before any window is built.
        /// </summary>
        static App()
        {
            // Runs before the first App instance exists, so the files are on disk and
            // AssemblyResolve is hooked before any window needs the WebView2 assemblies.
            Costura.AssemblyLoader.Attach();
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            // Both windows are built here though only one is shown; building advancedViewer also
            // reads its embedded scripts.
            simpleViewer BasicViewer = new simpleViewer(e);
            advancedViewer FullViewer = new advancedViewer(e);

            if (e.Args != null && e.Args.Length > 0)
            {
                if (e.Args[0] == "-url")
                {
                    BasicViewer.Show();
                }
                else
                {
                    // Any exception while checking the argument falls back to the editor window.
                    try
                    {
                        if (e.Args[0].StartsWith("http://") || e.Args[0].StartsWith("https://") || e.Args[0].StartsWith("//"))
                        { BasicViewer.Show(); }
                        else
                        {
                            if (File.Exists(e.Args[0]))
                            {
                                // The extension is upper-cased first, so photo.Png gives .PNG and
                                // matches.
                                if (Path.GetExtension(e.Args[0]).ToUpper() == ".SVG" || Path.GetExtension(e.Args[0]).ToUpper() == ".JPG" || Path.GetExtension(e.Args[0]).ToUpper() == ".JPEG" || Path.GetExtension(e.Args[0]).ToUpper() == ".PNG" || Path.GetExtension(e.Args[0]).ToUpper() == ".GIF" || Path.GetExtension(e.Args[0]).ToUpper() == ".BMP" || Path.GetExtension(e.Args[0]).ToUpper() == ".HTM" || Path.GetExtension(e.Args[0]).ToUpper() == ".HTML" || Path.GetExtension(e.Args[0]).ToUpper() == ".MP3" || Path.GetExtension(e.Args[0]).ToUpper() == ".MP4" || Path.GetExtension(e.Args[0]).ToUpper() == ".WAV" || Path.GetExtension(e.Args[0]).ToUpper() == ".WEBM" || Path.GetExtension(e.Args[0]).ToUpper() == ".WMV" || Path.GetExtension(e.Args[0]).ToUpper() == ".ICO")
                                { BasicViewer.Show(); }
                                else
                                {
                                    if (Path.GetExtension(e.Args[0]).ToUpper() == ".JSON")
                                    {
                                        FullViewer.Show();
                                    }
                                    else
                                    {
                                        MessageBox.Show("File " + Path.GetExtension(e.Args[0]).ToUpper() + " is not supported!");
                                        Application.Current.Shutdown();
                                    }
                                }
                            }
                            else
                            {
                                FullViewer.Show();
                            }
                        }
                    }
                    catch (Exception) { FullViewer.Show(); }
                }
            }
            else
            {
                FullViewer.Show();
            }
        }
    }
}
