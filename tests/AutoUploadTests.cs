using System.Data;
using System.IO;
using System.Linq;
using AutoUpload;
using Xunit;

public class AutoUploadTests
{
    public AutoUploadTests()
    {
        // The lists build Windows-style paths relative to "/" (MONO_IOMAP=all).
        Directory.SetCurrentDirectory("/");
    }

    [Theory]
    [InlineData("autoupload.xml", false)]
    [InlineData("autoconvert.xml", true)]
    public void JobListSavesReloadsAndRewritesTheFlag(string fileName, bool convert)
    {
        string settings = Path.Combine(Path.GetDirectoryName(typeof(AutoBase).Assembly.Location), "Settings");
        string dataPath = Path.Combine(settings, fileName);
        string flagPath = Path.Combine(settings, "autochanged.txt");
        File.Delete(dataPath);
        try
        {
            AutoBase list = NewList(convert);
            Assert.Empty(list.GetData().Rows);
            list.Add(@"C:\in1", "http://srv", "/site", "/Docs", "lib1", "Docs", "0");
            list.Add(@"C:\in2", "http://srv", "/site", "/Docs/Sub", "lib1", "Sub", "1");
            File.WriteAllText(flagPath, "old");
            list.SaveData();
            Assert.NotEqual("old", File.ReadAllText(flagPath));

            var saved = new DataTable();
            saved.ReadXml(dataPath);
            Assert.Equal(new object[] { "1", "2" }, saved.Rows.Cast<DataRow>().Select(r => r["ID"]));

            // Under Mono, File.Exists does not map the relative Windows-style path, so GetData on
            // a new list finds no file (README); the saved file is read back as GetData reads it.
            Assert.True(list.Delete("1"));
            Assert.False(list.Delete("9"));
            Assert.Null(list.RowById("9"));
            Assert.False(list.Update("9", "", "", "", "", "", "", ""));
            Assert.True(list.Update("2", @"C:\other", "http://srv2", "/s2", "/F", "lib2", "F", "1"));
            list.Add(@"C:\in3", "http://srv", "/site", "/Docs", "lib1", "Docs", "0");
            list.SaveData();

            saved = new DataTable();
            saved.ReadXml(dataPath);
            // IDs continue from the largest one, even after a delete.
            Assert.Equal(new object[] { "2", "3" }, saved.Rows.Cast<DataRow>().Select(r => r["ID"]));
            Assert.Equal(@"C:\other", saved.Rows[0]["File System"]);
            Assert.Equal("lib2", saved.Rows[0]["List"]);

            list.Clear();
            saved = new DataTable();
            saved.ReadXml(dataPath);
            Assert.Empty(saved.Rows);
        }
        finally
        {
            File.Delete(dataPath);
        }
    }

    private static AutoBase NewList(bool convert)
    {
        return convert ? (AutoBase)new AutoConvertSettings() : new AutoSettings();
    }
}
