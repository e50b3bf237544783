/* SimpleViewer.xaml.cs
 * This file is used to Run 
 * SVG (single file),
 * jpg,
 * png,
 * gif,
 * bmp,
 * ico;
 * HTML, media files or a URL from args.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Windows;

namespace svgViewer
{
    public partial class simpleViewer : Window
    {
        public string[] eargs;
        string file = "";

        #region Main thread
        public simpleViewer(StartupEventArgs e)
        {
            // InitializeComponent
            InitializeComponent();
            
            //Start App.
            eargs = e.Args;
        }

        /// <summary>
        /// Wired to the Initialized event; script is enabled only after the core has been created.
        /// </summary>
        private async void Window_Loaded(object sender, EventArgs e)
        {
            await GridWeb.EnsureCoreWebView2Async();
            GridWeb.CoreWebView2.Settings.IsScriptEnabled = true;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        #endregion

        private void GridWeb_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                if (eargs != null && eargs.Length > 0)
                {
                    /////FILE MODE
                    if (eargs[0] == "-url") { file = eargs[1]; }
                    else { file = eargs[0]; }
                    // The Uri constructor needs an absolute address or path, so a file named by a
                    // relative path is opened by its full path; web addresses pass as they are.
                    if (File.Exists(file)) { file = Path.GetFullPath(file); }
                    GridWeb.Source = new Uri(file);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Application.Current.Shutdown();
            }
        }
    }
}
