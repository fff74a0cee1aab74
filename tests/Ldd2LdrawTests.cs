/*
 * Drives the converter end to end. Each test copies data files into a fresh temporary folder with
 * Runner.NewFolder, then either runs the built ldd2ldraw program there as its own process through
 * Runner.Run or calls the Ldd2Ldraw class directly. It then checks the written .ldr, .mpd, .4pj or
 * .4pk files and the console text. The runs cover plain .lxfml input, .lxf archives built by
 * WriteLxf, MPD and LD4D output, the axis and rounding options, and the inputs that only print the
 * usage text. Expected lines are compared as exact strings, so any change in number formatting or
 * in line order of the output fails here.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using ldd2ldraw;
using Xunit;

namespace Tests
{
    public class Ldd2LdrawTests
    {
        /// <summary>
        /// Name of the converter's built dll; Runner.Run resolves it against the test output folder
        /// and starts it with dotnet.
        /// </summary>
        private const string Converter = "ldd2ldraw.dll";

        /// <summary>
        /// Reads an output file as whole lines, so assertions can match complete LDraw lines with
        /// Assert.Contains or take the header lines in order.
        /// </summary>
        private static string[] Lines(string folder, string file)
        {
            return File.ReadAllLines(Path.Combine(folder, file));
        }

        /// <summary>An .lxf archive: the sample scene and a picture, as LDD saves them.</summary>
        private static void WriteLxf(string lxf)
        {
            // The scene entry is copied from the same data/sample.lxfml the other tests use, so
            // converting the archive must give the same part lines as converting that file
            // directly.
            using (ZipArchive zip = ZipFile.Open(lxf, ZipArchiveMode.Create))
            {
                // The entry name is upper-case, yet ExtractsAndConvertsLxf expects the extracted
                // scene as scene.lxfml beside the archive.
                zip.CreateEntryFromFile(Path.Combine(System.AppContext.BaseDirectory, "data", "sample.lxfml"), "IMAGE100.LXFML");
                // The picture entry holds just four bytes; no test reads it back.
                using (Stream png = zip.CreateEntry("IMAGE100.PNG").Open())
                    png.Write(new byte[] { 137, 80, 78, 71 }, 0, 4);
            }
        }

        [Fact]
        public void ConvertsLxfmlToLdr()
        {
            string folder = Runner.NewFolder("sample.lxfml", "mapping.xml");
            string console = Runner.Run(Converter, folder, "-i", "sample.lxfml", "-m", "mapping.xml");

            string[] lines = Lines(folder, "sample.ldr");
            // The first three lines are the header: the scene's name, the output file name and the
            // author, in that order.
            Assert.Equal(new[] { "0 Sample", "0 Name: sample.ldr", "0 Author: Sample Builder" }, lines.Take(3));
            // Each part line is type 1, colour, x y z, the nine rotation matrix entries row by
            // row, then the part file.
            Assert.Contains("1 4 0 -24 0 1 0 0 0 1 0 0 0 1 3001.dat", lines);
            Assert.Contains("1 1 10 -32 0 0 0 -1 0 1 0 1 0 0 3022.dat", lines);
            // Group 1 is turned a quarter about X and moved 3 studs: its parts land in world space.
            Assert.Contains("1 16 60 0 -24 1 0 0 0 0 -1 0 1 0 3003.dat", lines);
            // The decoration's file; the -m file's 3068b.dat entry (ty -0.4) wins over l2l.xml's.
            Assert.Contains("1 14 60 0 -34 1 0 0 0 0 -1 0 1 0 3068bp07.dat", lines);
            // Parts with no usable mapping stay in the file as comment lines, each giving its
            // reason: the tracker, not created yet, or no mapping at all.
            Assert.Contains("0 Missing Part (the part 1001 waits on the parts tracker.)", lines);
            Assert.Contains("0 Missing Part (the part 1002 is not created yet.)", lines);
            Assert.Contains("0 Missing Part (mapping for part 1003.dat unknown)", lines);
            // These summary counts go to the console with an ERROR prefix and follow from the
            // parts in sample.lxfml.
            Assert.Contains("ERROR 5 parts mapped.", console);
            Assert.Contains("ERROR 1 parts had an unknown Material", console);
            Assert.Contains("ERROR 1 parts unknown.", console);
            Assert.Contains("ERROR 1 parts are not created for LDraw yet.", console);
            Assert.Contains("ERROR 1 parts are waiting on the Parts Tracker.", console);
        }

        [Fact]
        public void SingleArgumentConvertsWithTheMappingFilesBesideTheProgram()
        {
            // Only the scene is copied into the folder, so with one bare argument the converter
            // must take its mapping files from beside the program, not from the working folder.
            string folder = Runner.NewFolder("sample.lxfml");
            Runner.Run(Converter, folder, "sample.lxfml");

            string[] lines = Lines(folder, "sample.ldr");
            Assert.Contains("1 4 0 -24 0 1 0 0 0 1 0 0 0 1 3001.dat", lines);
            // Without the -m file the plain 3068b.dat is used and the tile sits at -32, where
            // ConvertsLxfmlToLdr gets 3068bp07.dat at -34.
            Assert.Contains("1 14 60 0 -32 1 0 0 0 0 -1 0 1 0 3068b.dat", lines);
        }

        [Fact]
        public void ExtractsAndConvertsLxf()
        {
            // The archive lies in a folder whose name has a capital: only the file name is lower-cased.
            string folder = Runner.NewFolder("mapping.xml");
            string models = Directory.CreateDirectory(Path.Combine(folder, "Models")).FullName;
            WriteLxf(Path.Combine(models, "Scene.lxf"));
            // The input path is relative to the working folder and includes the subfolder; the
            // outputs are written in that subfolder.
            Runner.Run(Converter, folder, "-i", "Models/Scene.lxf", "-m", "mapping.xml");

            // The extracted scene is left on disk and must match data/sample.lxfml text for text.
            Assert.Equal(File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "data", "sample.lxfml")),
                         File.ReadAllText(Path.Combine(models, "scene.lxfml")));
            Assert.Contains("1 4 0 -24 0 1 0 0 0 1 0 0 0 1 3001.dat", Lines(models, "Scene.ldr"));
        }

        [Fact]
        public void PublicClassConvertsLxfAndDeletesTheExtractedScene()
        {
            string folder = Runner.NewFolder("mapping.xml");
            string lxf = Path.Combine(folder, "model.lxf");
            WriteLxf(lxf);

            // Uses the public class in-process: the paths are set before DoConvert, and with
            // DeleteLxfml set the extracted scene beside the archive is gone afterwards.
            Ldd2Ldraw converter = new Ldd2Ldraw();
            converter.InputFile = lxf;
            converter.OutputFile = Path.Combine(folder, "out.ldr");
            converter.MappingFile = Path.Combine(folder, "mapping.xml");
            converter.DeleteLxfml = true;
            converter.DoConvert();

            // Appending ml turns model.lxf into model.lxfml, the path of the extracted scene.
            Assert.False(File.Exists(lxf + "ml"));
            Assert.Contains("1 4 0 -24 0 1 0 0 0 1 0 0 0 1 3001.dat", Lines(folder, "out.ldr"));
        }

        [Fact]
        public void MpdWritesASubModelPerGroupWithItsPartsInGroupSpace()
        {
            string folder = Runner.NewFolder("sample.lxfml", "mapping.xml");
            // -mpd writes sample.mpd: one file holding the main model and a section per group.
            Runner.Run(Converter, folder, "-i", "sample.lxfml", "-m", "mapping.xml", "-mpd");

            string[] lines = Lines(folder, "sample.mpd");
            Assert.Equal("0 FILE sample.mpd", lines[0]);
            // Group 1 appears in the main model as a reference to SubModel1.ldr at x 60 with the
            // rows 1 0 0, 0 0 -1, 0 1 0, a quarter turn about X, and signed zeros are written as
            // -0.
            Assert.Contains("1 16 60 -0 -0 1 0 -0 -0 0 -1 0 1 0 SubModel1.ldr", lines);
            int section = System.Array.IndexOf(lines, "0 FILE SubModel1.ldr");
            // The SubModel1 section comes after the main model's reference to SubModel2, so the
            // sections follow the whole main model.
            Assert.True(section > System.Array.IndexOf(lines, "1 16 120 -0 -0 1 0 -0 -0 1 0 0 0 1 SubModel2.ldr"));
            // In its section the 3003 part is in group space: the world line at 60 0 -24 with the
            // X quarter turn becomes 0 -24 0 with the identity matrix.
            Assert.Equal("1 16 0 -24 0 1 0 0 0 1 0 0 0 1 3003.dat", lines[section + 1]);
        }

        [Fact]
        public void Ld4dWritesProjectAndPackageWithTheJoints()
        {
            string folder = Runner.NewFolder("sample.lxfml", "mapping.xml");
            // The ./ prefix must still yield outputs named sample.mpd, sample.4pj and sample.4pk.
            string console = Runner.Run(Converter, folder, "-i", "./sample.lxfml", "-m", "mapping.xml", "-ld4d");

            Assert.True(File.Exists(Path.Combine(folder, "sample.mpd")));
            Assert.True(File.Exists(Path.Combine(folder, "sample.4pj")));
            XmlDocument package = new XmlDocument();
            package.Load(Path.Combine(folder, "sample.4pk"));
            // The package lists three parts, and its actor names SubModel0 as the main part.
            Assert.Equal(3, package.SelectNodes("//Parts/Part").Count);
            Assert.Equal("SubModel0", package.SelectSingleNode("//Actor/@mainPart").Value);
            // The hinge turns group 1 a quarter about the joint's axis.
            Assert.Equal("-90", package.SelectSingleNode("//CharacterJoint[@actorJointName='Joint0']/Angle/Z/@value").Value);
            // Joint1 has all three of its angle axes enabled.
            Assert.Equal(3, package.SelectNodes("//Joint[@name='Joint1']/Angles/*[@enabled='true']").Count);
            // The actor holds two joints, and the console reports that a slider joint is not
            // supported.
            Assert.Equal(2, package.SelectNodes("//Actor//Joint").Count);
            Assert.Contains("Joint type slider is not supported yet!", console);

            // The project file is written once; a second run leaves it as it is.
            File.WriteAllText(Path.Combine(folder, "sample.4pj"), "kept");
            // The second run repeats the -ld4d options, and only the .4pj is checked for being
            // left as it was.
            Runner.Run(Converter, folder, "-i", "sample.lxfml", "-m", "mapping.xml", "-ld4d");
            Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, "sample.4pj")));
        }

        [Fact]
        public void OptionsDrawAxesRoundValuesAndNameTheOutput()
        {
            string folder = Runner.NewFolder("sample.lxfml", "mapping.xml");
            // -a adds axis lines, -d 2 rounds to two decimals and -o names the output, so no
            // sample.ldr appears.
            Runner.Run(Converter, folder, "-i", "sample.lxfml", "-m", "mapping.xml", "-a", "-d", "2", "-o", "out.ldr");

            Assert.False(File.Exists(Path.Combine(folder, "sample.ldr")));
            string[] lines = Lines(folder, "out.ldr");
            // The axis lines follow the three header lines: type-2 lines in colours 1, 2 and 3,
            // each from the origin to 200 units along X, Y and Z.
            Assert.Equal(new[] { "2 1 0 0 0 200 0 0", "2 2 0 0 0 0 200 0", "2 3 0 0 0 0 0 200" }, lines.Skip(3).Take(3));
            // With two decimals, a turn about Y with cosine about 0.866 and sine 0.5 is written as
            // 0.87 and 0.5.
            Assert.Contains("1 15 120 -24 0 0.87 0 -0.5 0 1 0 0.5 0 0.87 3005.dat", lines);
        }

        [Fact]
        public void RefusesAnInputThatIsNoScene()
        {
            string folder = Runner.NewFolder("mapping.xml");
            File.WriteAllText(Path.Combine(folder, "scene.txt"), "no scene");
            // The .txt input is refused by its extension, so no .ldr is written.
            string console = Runner.Run(Converter, folder, "-i", "scene.txt", "-m", "mapping.xml");

            Assert.Contains("ERROR Input file has wrong file extention: scene.txt", console);
            Assert.False(File.Exists(Path.Combine(folder, "scene.ldr")));
        }

        /// <summary>
        /// Three usage cases: no arguments, a -d value that is not a number, and -h; each prints
        /// text starting with Usage: and writes no .ldr.
        /// </summary>
        [Theory]
        [InlineData]
        [InlineData("-i", "sample.lxfml", "-d", "two")]
        [InlineData("-i", "sample.lxfml", "-h")]
        public void PrintsTheUsage(params string[] args)
        {
            string folder = Runner.NewFolder("sample.lxfml");
            string console = Runner.Run(Converter, folder, args);

            Assert.StartsWith("Usage:", console);
            Assert.False(File.Exists(Path.Combine(folder, "sample.ldr")));
        }
    }
}
