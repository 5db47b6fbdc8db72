/*
 * Tests the job lists behind both AutoBase subclasses, AutoSettings and AutoConvertSettings, each
 * kept in its own XML file in the Settings folder beside the AutoUpload assembly. The test adds
 * jobs, saves them, reloads them in a fresh instance, deletes, updates and clears them, and checks
 * that saving rewrites autochanged.txt.
 */
using System.Data;
using System.IO;
using System.Linq;
using AutoUpload;
using Xunit;

public class AutoUploadTests
{
    [Theory]
    [InlineData("autoupload.xml", false)]
    [InlineData("autoconvert.xml", true)]
    public void JobListSavesReloadsAndRewritesTheFlag(string fileName, bool convert)
    {
        string settings = Path.Combine(Path.GetDirectoryName(typeof(AutoBase).Assembly.Location), "Settings");
        string dataPath = Path.Combine(settings, fileName);
        string flagPath = Path.Combine(settings, "autochanged.txt");
        // The data file is removed first so the list starts empty; File.Delete does nothing when
        // the file is absent.
        File.Delete(dataPath);
        try
        {
            AutoBase list = NewList(convert);
            Assert.Empty(list.GetData().Rows);
            list.Add(@"C:\in1", "http://srv", "/site", "/Docs", "lib1", "Docs", "0");
            list.Add(@"C:\in2", "http://srv", "/site", "/Docs/Sub", "lib1", "Sub", "1");
            // Seeding the flag with "old" lets the assertion below detect that SaveData wrote
            // something else into it.
            File.WriteAllText(flagPath, "old");
            list.SaveData();
            Assert.NotEqual("old", File.ReadAllText(flagPath));

            // A new list reads the saved jobs back.
            AutoBase second = NewList(convert);
            Assert.Equal(new object[] { "1", "2" }, Ids(second.GetData()));
            Assert.Equal(@"C:\in2", second.RowById("2")["File System"]);

            Assert.True(second.Delete("1"));
            Assert.False(second.Delete("9"));
            Assert.Null(second.RowById("9"));
            // An unknown ID is reported by returning false rather than by throwing.
            Assert.False(second.Update("9", "", "", "", "", "", "", ""));
            Assert.True(second.Update("2", @"C:\other", "http://srv2", "/s2", "/F", "lib2", "F", "1"));
            second.Add(@"C:\in3", "http://srv", "/site", "/Docs", "lib1", "Docs", "0");
            second.SaveData();

            AutoBase third = NewList(convert);
            DataTable saved = third.GetData();
            // IDs continue from the largest one, even after a delete.
            Assert.Equal(new object[] { "2", "3" }, Ids(saved));
            Assert.Equal(@"C:\other", saved.Rows[0]["File System"]);
            Assert.Equal("lib2", saved.Rows[0]["List"]);

            // A fresh list is empty afterwards without calling SaveData, so Clear persists on its
            // own.
            third.Clear();
            Assert.Empty(NewList(convert).GetData().Rows);
        }
        finally
        {
            File.Delete(dataPath);
        }
    }

    private static AutoBase NewList(bool convert)
    {
        // The cast gives the conditional one common type.
        return convert ? (AutoBase)new AutoConvertSettings() : new AutoSettings();
    }

    private static object[] Ids(DataTable table)
    {
        return table.Rows.Cast<DataRow>().Select(r => r["ID"]).ToArray();
    }
}
