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

    static readonly BindingFlags LoaderMembers = BindingFlags.NonPublic | BindingFlags.Static;

    static object CallLoader(string method, params object[] args)
    {
        return typeof(Costura.AssemblyLoader).GetMethod(method, LoaderMembers).Invoke(null, args);
    }

    // Job 8: every library in the loader's table is embedded, and unpacks to the checksum that keeps
    // a copy already in the temp folder
    [Fact]
    public void LibrariesInTheLoadersTableAreEmbeddedWithTheirChecksums()
    {
        var checksums = (Dictionary<string, string>)typeof(Costura.AssemblyLoader).GetField("checksums", LoaderMembers).GetValue(null);

        Assert.Equal(6, checksums.Count);
        foreach (var entry in checksums)
        {
            Assert.NotNull(typeof(Sched).Assembly.GetManifestResourceInfo(entry.Key));
            // LoadStream inflates the names that end in ".compressed"
            using (var stream = (Stream)CallLoader("LoadStream", entry.Key))
            {
                Assert.Equal(entry.Value, Convert.ToHexString(SHA1.HashData(stream)));
            }
        }
    }

    // Job 8: a managed library is unpacked under the file name that the resolver then looks for
    [Fact]
    public void UnpackedManagedLibraryIsResolvedFromTheTempFolder()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var resource = "costura.microsoft.web.webview2.core.dll.compressed";
        using (var input = (Stream)CallLoader("LoadStream", resource))
        using (var output = File.Create(Path.Combine(folder, (string)CallLoader("ResourceNameToPath", resource))))
        {
            input.CopyTo(output);
        }

        var assembly = (Assembly)CallLoader("ReadFromDiskCache", folder, new AssemblyName("Microsoft.Web.WebView2.Core, Version=1.0.2903.40"));

        Directory.Delete(folder, true);
        Assert.Equal("Microsoft.Web.WebView2.Core", assembly.GetName().Name);
    }
}
