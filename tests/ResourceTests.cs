using System.IO;
using svgViewer;
using Xunit;

public class ResourceTests
{
    static string Read(string name)
    {
        using (var stream = typeof(Sched).Assembly.GetManifestResourceStream(name))
        {
            Assert.True(stream != null, name + " is not embedded");
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }

    // Jobs 3 and 4: advancedViewer reads both scripts as "svgViewer." + file name and inlines them
    [Fact]
    public void ScriptsThatTheJsonWindowInlinesAreEmbedded()
    {
        Assert.Contains("jQuery", Read("svgViewer.jquery.min.js"));
        // The page calls bodymovin.loadAnimation
        Assert.Contains("bodymovin", Read("svgViewer.lottie.min.js"));
    }
}
