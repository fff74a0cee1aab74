/*
 * Tests MergeLdrawXml, which reads the mapping files named on its command line and writes
 * new_ldraw.xml into the working folder. Each test writes small mapping files with WriteMapping
 * and runs the merger through Runner.Run. It then checks the console warnings, the children of the
 * merged root through Merged, or, in one test, that ldd2ldraw converts the sample scene with the
 * merged file. Together the tests pin the conflict rule: the earlier file's entry is kept, and the
 * later, differing one is reported.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Tests
{
    public class MergeLdrawXmlTests
    {
        /// <summary>
        /// The merger's dll name; Runner.Run starts it with dotnet like the converter.
        /// </summary>
        private const string Merge = "MergeLdrawXml.dll";

        /// <summary>
        /// Wraps the entries in an LDrawMapping root with version 1.6, so each test gives only its
        /// elements.
        /// </summary>
        private static void WriteMapping(string folder, string file, string entries)
        {
            File.WriteAllText(Path.Combine(folder, file),
                              "<LDrawMapping versionMajor=\"1\" versionMinor=\"6\">" + entries + "</LDrawMapping>");
        }

        /// <summary>The children of new_ldraw.xml's root, each as its outer XML.</summary>
        private static string[] Merged(string folder)
        {
            XmlDocument merged = new XmlDocument();
            merged.Load(Path.Combine(folder, "new_ldraw.xml"));
            // Outer XML keeps attributes, comments and their order, so whole elements are compared
            // as strings.
            return merged.DocumentElement.ChildNodes.Cast<XmlNode>().Select(node => node.OuterXml).ToArray();
        }

        [Fact]
        public void MergesMappingFilesIntoOneTheConverterReads()
        {
            string folder = Runner.NewFolder("sample.lxfml");
            WriteMapping(folder, "first.xml",
                         "<Material lego=\"21\" ldraw=\"4\" />" +
                         "<Transformation ldraw=\"3001.dat\" tx=\"0\" ty=\"-0.96\" tz=\"0\" ax=\"0\" ay=\"1\" az=\"0\" angle=\"0\" />" +
                         "<Decoration lego=\"3068\" decorationID=\"7\" ldraw=\"3068bp07.dat\" />");
            WriteMapping(folder, "second.xml",
                         "<Material lego=\"24\" ldraw=\"14\" />" +
                         "<Decoration lego=\"3068\" decorationID=\"7\" ldraw=\"3068bp99.dat\" />");
            // The files are merged in argument order, and new_ldraw.xml is then passed to the
            // converter with -m.
            Runner.Run(Merge, folder, "first.xml", "second.xml");
            Runner.Run("ldd2ldraw.dll", folder, "-i", "sample.lxfml", "-m", "new_ldraw.xml");

            string[] lines = File.ReadAllLines(Path.Combine(folder, "sample.ldr"));
            Assert.Contains("1 4 0 -24 0 1 0 0 0 1 0 0 0 1 3001.dat", lines);
            // The tile uses 3068bp07.dat from first.xml, because second.xml's differing decoration
            // for the same lego and decorationID did not replace it.
            Assert.Contains("1 14 60 0 -32 1 0 0 0 0 -1 0 1 0 3068bp07.dat", lines);
        }

        [Fact]
        public void MaterialsKeepTheFirstInNumericOrderAndUnknownElementsAreSkipped()
        {
            string folder = Runner.NewFolder();
            // Materials are matched by their ldraw value: lego 5 in second.xml clashes with lego
            // 21, which both map to ldraw 4.
            WriteMapping(folder, "first.xml", "<Material lego=\"1\" ldraw=\"15\" /><Material lego=\"21\" ldraw=\"4\" />");
            WriteMapping(folder, "second.xml",
                         "<Material lego=\"5\" ldraw=\"4\" /><Colour ldraw=\"7\" /><Material lego=\"23\" ldraw=\"1\" />");
            string console = Runner.Run(Merge, folder, "first.xml", "second.xml");

            // The warning names the clashing ldraw number and its file; the Colour element is only
            // reported and not copied.
            Assert.Contains("WARN  diff Material 4 in file second.xml.", console);
            Assert.Contains("WARN  Unparsed Node Colour in second.xml.", console);
            // The output is sorted by ldraw number (1, 4, 15), and the Transformations comment
            // follows the materials even when no transformation exists.
            Assert.Equal(new[]
                         {
                             "<Material lego=\"23\" ldraw=\"1\" />", "<Material lego=\"21\" ldraw=\"4\" />",
                             "<Material lego=\"1\" ldraw=\"15\" />", "<!--Transformations-->"
                         }, Merged(folder));
        }

        [Fact]
        public void TransformationsAreComparedByValueAndWrittenWithTheirBricksAndComments()
        {
            string folder = Runner.NewFolder();
            WriteMapping(folder, "first.xml",
                         "<!-- tiles --><Brick lego=\"3068\" ldraw=\"3068b.dat\" />" +
                         "<Transformation ldraw=\"3068b\" tx=\"0.5\" ty=\"1\" angle=\"0\" />" +
                         "<Transformation ldraw=\"3001.dat\" tx=\"0\" />");
            // 3068B.dat, 0.50 and .10E1 match 3068b, 0.5 and 1 when names are compared without
            // case or .dat and numbers by value, so no difference is reported, while tx 2 against
            // tx 0 differs for 3001.
            WriteMapping(folder, "second.xml",
                         "<Transformation ldraw=\"3068B.dat\" tx=\"0.50\" ty=\".10E1\" />" +
                         "<Transformation ldraw=\"3001\" tx=\"2\" />");
            string console = Runner.Run(Merge, folder, "first.xml", "second.xml");

            Assert.DoesNotContain("diff Transformation 3068b", console);
            Assert.Contains("WARN  diff Transformation 3001 in file second.xml.", console);
            // The rejected 3001 entry is written as a comment before the kept one, and the 3068b
            // transformation keeps the comment and Brick that stood before it in first.xml.
            Assert.Equal(new[]
                         {
                             "<!--Transformations-->",
                             "<!--<Transformation ldraw=\"3001\" tx=\"2\" />-->",
                             "<Transformation ldraw=\"3001.dat\" tx=\"0\" />",
                             "<!-- tiles -->",
                             "<Brick lego=\"3068\" ldraw=\"3068b.dat\" />",
                             "<Transformation ldraw=\"3068b\" tx=\"0.5\" ty=\"1\" angle=\"0\" />"
                         }, Merged(folder));
        }
    }
}
