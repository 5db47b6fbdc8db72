/*
 * Checks two definition helpers against the file system and XML. GetCRMMenu loads
 * crmextensions.xml from a given folder only when that file exists. EDSPProperty writes itself as
 * an element, reads that element back and copies another instance.
 */
using System.IO;
using System.Xml;
using CRMAnnotationBase;
using eDocDefinitions;
using Xunit;

public class DefinitionsTests
{
    [Fact]
    public void GetCRMMenuLoadsTheFileOnlyWhenPresent()
    {
        // A new random folder under the temp path cannot already hold crmextensions.xml, so the
        // first call really meets a missing file.
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            var annotation = new AnnotationBase();
            Assert.Null(annotation.GetCRMMenu(dir));
            File.WriteAllText(Path.Combine(dir, "crmextensions.xml"), "<CRM><MENU/></CRM>");
            Assert.Equal("CRM", annotation.GetCRMMenu(dir).DocumentElement.Name);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void EDSPPropertySavesLoadsAndCopies()
    {
        var prop = new EDSPProperty { Name = "Doc type", InternalName = "DocType" };
        prop.ChoiceValues.Add("Invoice");
        prop.ChoiceValues.Add("Order");
        var unnamed = new EDSPProperty { Name = "No internal name" };

        var sw = new StringWriter();
        using (var tw = new XmlTextWriter(sw))
        {
            tw.WriteStartElement("PROPS");
            prop.SaveToXML(tw, "PROP");
            unnamed.SaveToXML(tw, "PROP");
            tw.WriteEndElement();
        }
        var doc = new XmlDocument();
        doc.LoadXml(sw.ToString());
        // Only one PROP element is expected, because the property without an InternalName writes
        // nothing.
        Assert.Equal(1, doc.SelectNodes("PROPS/PROP").Count);

        var loaded = new EDSPProperty();
        loaded.LoadFromXML(doc.SelectSingleNode("PROPS/PROP"));
        Assert.Equal("Doc type", loaded.Name);
        Assert.Equal("DocType", loaded.InternalName);
        Assert.Equal(new[] { "Invoice", "Order" }, loaded.ChoiceValues);

        var copy = new EDSPProperty();
        // The stale entry shows that Copy replaces ChoiceValues instead of appending to them.
        copy.ChoiceValues.Add("Stale");
        copy.Copy(loaded);
        Assert.Equal("DocType", copy.InternalName);
        Assert.Equal(new[] { "Invoice", "Order" }, copy.ChoiceValues);
    }
}
