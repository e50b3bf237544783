using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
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

    // Job 8: every library in the loader's table is embedded, and unpacks to the checksum that keeps
    // a copy already in the temp folder
    [Fact]
    public void LibrariesInTheLoadersTableAreEmbeddedWithTheirChecksums()
    {
        var loader = typeof(Costura.AssemblyLoader);
        var flags = BindingFlags.NonPublic | BindingFlags.Static;
        var checksums = (Dictionary<string, string>)loader.GetField("checksums", flags).GetValue(null);
        var loadStream = loader.GetMethod("LoadStream", flags);

        Assert.Equal(6, checksums.Count);
        foreach (var entry in checksums)
        {
            Assert.NotNull(typeof(Sched).Assembly.GetManifestResourceInfo(entry.Key));
            // LoadStream inflates the names that end in ".compressed"
            using (var stream = (Stream)loadStream.Invoke(null, new object[] { entry.Key }))
            {
                Assert.Equal(entry.Value, Convert.ToHexString(SHA1.HashData(stream)));
            }
        }
    }
}
