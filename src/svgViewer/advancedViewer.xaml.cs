/*
 * Plays a Lottie animation from JSON text, given as a .json file argument or typed into the
 * JsonCode box. The constructor reads jQuery and the Lottie script from embedded resources. Once
 * the WebView2 core is ready, the first argument is checked and any JSON file loaded, and from
 * then on each text edit re-renders. Rendering builds one HTML page with both scripts inlined and
 * the JSON handed to JSON.parse, then navigates the control to it.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace svgViewer
{
    public partial class advancedViewer : Window
    {
        #region Global variables
        public string[] eargs;
        
        //Resource / Dependent scripts
        public static string jquery, lottie;
        #endregion

        #region Main

        public advancedViewer(StartupEventArgs e)
        {
            InitializeComponent();

            //Read scripts
            jquery = ReadResource("svgViewer", "jquery.min.js");
            // The namespace form needs the resources to be named svgViewer.jquery.min.js and
            // svgViewer.lottie.min.js.
            lottie = ReadResource("svgViewer", "lottie.min.js");
            
            //Start App.
            eargs = e.Args;
            
        }

        //This loads an embedded resource from the assembly (no matter the namespace)
        public string ReadResource(string name)
        {
            // Determine path
            var assembly = Assembly.GetExecutingAssembly();
            // Single throws unless exactly one resource name ends with the given text, so an
            // ambiguous suffix fails rather than picking one.
            string resourcePath = assembly.GetManifestResourceNames()
                .Single(str => str.EndsWith(name));

            using (Stream stream = assembly.GetManifestResourceStream(resourcePath))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
        //This load resource from given namespace
        public string ReadResource(string ns, string res)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("{0}.{1}",ns,res)))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
        #endregion

        #region SVG Render

        /// <summary>
        /// Errors from JSON.parse or Lottie happen inside the page and do not reach this catch,
        /// which only sees failures while building the string or navigating.
        /// </summary>
        public void jsonPlay(string jsonInput = "Empty")
        {
            try
            {
                //Construct svg code
                var code = @"<!DOCTYPE html><html><head><meta http-equiv='x-UA-Compatible' content='IE=9'/><title>SVG View</title><style>html{margin: 0; padding: 0;}body,html{width: 100%; height: 100%; overflow: hidden; background-color: transparent;}body{background-size: cover;background-position: center;}#svgContainer{max-width: 100%; max-height: 100%; background-color: transparent; position: absolute; top: 0; left: 0; right: 0; bottom: 0; margin: auto;}</style><script type='text/javascript'>" + jquery + "</script><script type='text/javascript'>" + lottie + @"</script></head><body> <div id='svgContainer'></div><script type='text/javascript'>var svgContainer=document.getElementById('svgContainer');var animItem=bodymovin.loadAnimation({wrapper: svgContainer, animType: 'svg', renderer: 'svg', loop: true, autoplay: true, animationData: JSON.parse('" + EscapeJsString(jsonInput) + @"')});</script></body></html>";
                
                //Insert the code
                GridWeb.NavigateToString(code);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                //Error page
                GridWeb.NavigateToString("<!DOCTYPE html><center><h1>Can't play JSON SVG animation.</h1></center>Validate your JSON!<br>Error: " + ex.Message);
                // Clearing the box raises TextChanged, which renders again with empty text once
                // locked is false.
                JsonCode.Text = "";
            }

        }

        //Makes the JSON text safe inside a single-quoted script string
        private static string EscapeJsString(string value)
        {
            // Null becomes empty. Backslashes are doubled first, so the ones added later are not
            // doubled again. Quotes and line breaks are escaped, and </ becomes <\/ so a </script>
            // inside the JSON cannot close the script element. For example, it's becomes it\'s.
            if (value == null) { return ""; }
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n").Replace("</", "<\\/");
        }
        #endregion

        #region NetCore
        private void Window_Closed(object sender, EventArgs e)
        {
            Application.Current.Shutdown();
        }
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await GridWeb.EnsureCoreWebView2Async();
            GridWeb.CoreWebView2.Settings.IsScriptEnabled = true;
        }
        #endregion

        #region advancedViewer

        /// <summary>
        /// Static, so it is shared by every advancedViewer. It starts true so text changes before
        /// WebView2 is ready do not render, and is cleared when initialization completes.
        /// </summary>
        public static bool locked = true;
        private void TextChangedEventHandler(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!locked && GridWeb.IsInitialized)
            {
                jsonPlay(JsonCode.Text);
            }
        }
        
        private void GridWeb_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        { 
            locked = false;
            try
            {
                if (eargs != null && eargs.Length > 0)
                {
                    if (File.Exists(eargs[0]))
                    {
                        if (Path.GetExtension(eargs[0]).ToUpper() == ".JSON")
                        {
                            // Setting the text raises TextChanged while locked is already false,
                            // so the page renders from that handler and again on the next line.
                            JsonCode.Text = File.ReadAllText(eargs[0]);
                            jsonPlay(File.ReadAllText(eargs[0]));
                        }
                        else
                        {
                            // Other existing files, and missing paths below, get a short data: URI
                            // page and an empty text box.
                            GridWeb.Source = new Uri("data:text/html,<!DOCTYPE html><center><h1>Invalid file Extension</h1></center>");

                            JsonCode.Text = "";
                        }
                    }
                    else
                    {
                        GridWeb.Source = new Uri("data:text/html,<!DOCTYPE html><center><h1>JSON file not found!</h1></center>");
                        JsonCode.Text = "";
                    }
                }
                else
                {
                    GridWeb.Source = new Uri("data:text/html,<!DOCTYPE html><center><h1><- Paste SVG Json</h1></center>");
                    JsonCode.Text = "";
                }
            }
            catch (Exception er)
            {
                // The full exception text goes to a dialog, and only its message goes to the error
                // page.
                MessageBox.Show(er.ToString());
                GridWeb.Source = new Uri("data:text/html,<!DOCTYPE html><center><h1>Error</h1><h3>" + er.Message + "</h3></center>");
                JsonCode.Text = "";
            }
        }
        #endregion
    }
}
