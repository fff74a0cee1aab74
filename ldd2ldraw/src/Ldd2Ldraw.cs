/*
 * Converts an LDD model, either an .lxf zip archive or a bare .lxfml XML file, into an LDraw text
 * file, and on request into a multi-part file with one submodel per group plus an LD4D project
 * (.4pj) and package (.4pk). Main fills the settings and calls DoConvert, which loads the mapping
 * tables into dictionaries and passes each .lxfml stream to MapStream. MapStream walks the XML
 * from the root through Scene, Model, Group and Part. Header lines go straight to the output
 * writer, while part lines are buffered in a StringBuilder and written after them, so each
 * submodel's FILE line stays with its parts. In LD4D mode groups become graph nodes and hinge or
 * ball joints become edges, which BuildJoints walks depth-first into nested Joint elements.
 * Counters for mapped, unknown and missing parts are shared by all these methods and logged at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using log4net;

namespace ldd2ldraw
{
    public class Ldd2Ldraw
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof (Ldd2Ldraw));
        /// <summary>
        /// Scale applied to every LDD translation, from the scene or from the mapping files, before
        /// it becomes an LDraw coordinate; a tx of 0.8 becomes 20.
        /// </summary>
        private const int ldu = 25;
        /// <summary>
        /// These settings are static, so the instance properties below read and write values shared
        /// by every instance, and Main can set inputFile directly without going through the object.
        /// </summary>
        private static string inputFile;

        private static string outputFile;
        /// <summary>
        /// The constructor rewrites this default so it points into the program's own folder, while
        /// a -m argument later replaces it with the path exactly as given.
        /// </summary>
        private static string mappingFile = "ldraw.xml";

        /// <summary>
        /// createMpd switches part output from model coordinates to per-group submodels. createLD4D
        /// also builds the .4pj and .4pk files, and the -ld4d switch sets both flags.
        /// </summary>
        private static bool createMpd;
        private static bool createLD4D;
        /// <summary>
        /// Decimal places passed to Math.Round, to the ToString(digits) calls of the geometry
        /// classes and to IsSignEqual; Main's -d switch changes it.
        /// </summary>
        private static int digits = 4;

        private bool drawAxis;
        private bool deleteLxfml;

        /// <summary>
        /// Maps a lowercased LDD material ID to an LDraw colour code. The first definition read
        /// wins, and later duplicates only log a warning.
        /// </summary>
        private readonly Dictionary<string, string> materials = new Dictionary<string, string>();
        /// <summary>
        /// Maps a lowercased LDD design ID to a lowercased LDraw file name, or to the markers "pt"
        /// and "nl", which ParsePartNode treats as parts without an LDraw file.
        /// </summary>
        private readonly Dictionary<string, string> bricks = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by "&lt;designID&gt;.&lt;decorationID&gt;" exactly as written, without
        /// lowercasing. The value is the LDraw file that replaces the plain part's name.
        /// </summary>
        private readonly Dictionary<string, string> decorations = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the lowercased LDraw file name, not the LDD ID. A part whose mapped name has no
        /// entry here is reported as unknown and left out.
        /// </summary>
        private readonly Dictionary<string, Transformation> transformations = new Dictionary<string, Transformation>();
        /// <summary>
        /// Holds every parsed group by its refID for the whole run, so ParseJointNode can resolve
        /// the groups a joint links. A repeated refID makes Add throw.
        /// </summary>
        private readonly Dictionary<string, Group> groups = new Dictionary<string, Group>();
        /// <summary>
        /// Maps a refID to the Points element of that group's LD4D Part, where CreatePoint adds one
        /// point per joint end.
        /// </summary>
        private readonly Dictionary<string, XmlElement> ld4dGroups = new Dictionary<string, XmlElement>();

        /// <summary>
        /// Folder of the running assembly with a trailing separator; both mapping files are looked
        /// up relative to it.
        /// </summary>
        private readonly string path = "";

        /// <summary>
        /// Writer for the output file, opened anew by each MapStream call. The parse methods write
        /// the header and the main model's lines through it.
        /// </summary>
        private StreamWriter sw;

        /// <summary>
        /// Tallies for the closing summary in DoConvert: parts that failed number parsing, parts
        /// without a transformation entry, parts given colour 16 for lack of a material, parts
        /// written, and parts marked "pt" or "nl" in the brick map.
        /// </summary>
        private int defParts;
        private int unkParts;
        private int unkMaterial;
        private int okParts;
        /// <summary>
        /// Buffer for part lines and submodel FILE headers. MapStream writes it after everything
        /// sent to sw, so in MPD mode the submodels follow the main model.
        /// </summary>
        private StringBuilder sb;
        private int ptParts;
        private int nlParts;

        /// <summary>
        /// Groups and joints of the model being parsed. ParseModelNode replaces it for each Model,
        /// so joints are only walked within one model.
        /// </summary>
        private Graph<Group, Joint> ld4dGraph;

        /// <summary>
        /// The .4pk document and the containers that later methods append to. MapStream creates
        /// them before parsing starts, while ld4dControls is replaced for each model by
        /// ParseModelNode.
        /// </summary>
        private XmlDocument ld4dDoc;
        private XmlElement ld4dRoot;
        private XmlElement ld4dParts;
        private XmlElement ld4dActors;
        private XmlElement ld4dCharacters;
        private XmlElement ld4dControlGroups;
        private XmlElement ld4dControls;
        private XmlElement ld4dThirdPersonCameras;

        private int point;
        /// <summary>
        /// Numbers each model's Actor, Character, control group and camera. MapStream resets it,
        /// and ParseModelNode raises it once per model.
        /// </summary>
        private int actor;
        /// <summary>
        /// Running index for LD4D joints: the Joint, the CharacterJoint, the control names and both
        /// Point elements of one joint share it. It is not reset between models.
        /// </summary>
        private int joint;

        public string InputFile
        {
            get { return inputFile; }
            set { inputFile = value; }
        }

        public string OutputFile
        {
            get { return outputFile; }
            set { outputFile = value; }
        }

        public string MappingFile
        {
            get { return mappingFile; }
            set { mappingFile = value; }
        }

        public bool CreateMpd
        {
            get { return createMpd; }
            set { createMpd = value; }
        }

        public bool CreateLD4D
        {
            get { return createLD4D; }
            set { createLD4D = value; }
        }

        public int Digits
        {
            get { return digits; }
            set { digits = value; }
        }

        public bool DrawAxis
        {
            get { return drawAxis; }
            set { drawAxis = value; }
        }

        public bool DeleteLxfml
        {
            get { return deleteLxfml; }
            set { deleteLxfml = value; }
        }

        /// <summary>
        /// Mapping files are resolved against the assembly's folder, not the working directory;
        /// only the file-name part of the default is kept.
        /// </summary>
        public Ldd2Ldraw()
        {
            path = Path.GetDirectoryName(GetType().Assembly.Location) + Path.DirectorySeparatorChar;
            mappingFile = path + Path.GetFileName(mappingFile);
        }

        /// <summary>
        /// Runs one conversion with the current settings: it loads both mapping files, then opens
        /// the input according to its extension and passes the LDD XML to MapStream. An extension
        /// other than .lxf or .lxfml throws IOException, which Main reports. The part counters are
        /// logged at the end.
        /// </summary>
        public void DoConvert()
        {
            // Order matters. Entries in the main mapping file are added first and win over
            // duplicates in l2l.xml, because ReadMappings keeps the first definition of each key.
            ReadMappings(mappingFile);
            ReadMappings(path + @"l2l.xml");

            // The extension tests ignore case. A name ending in .lxfml does not end in .lxf, so
            // the two branches never overlap.
            if (inputFile.ToLower().EndsWith(".lxf"))
            {
                log.Info("Open " + inputFile + ".");

                ZipInputStream zis = new ZipInputStream(new FileStream(inputFile, FileMode.Open, FileAccess.Read));
                ZipEntry entry;
                while ((entry = zis.GetNextEntry()) != null)
                {
                    // Directory entries are skipped; only file entries are checked for the .lxfml
                    // extension.
                    if (!entry.IsFile) continue;

                    log.Debug("Found " + entry.Name);
                    if (entry.Name.ToLower().EndsWith(".lxfml"))
                    {
                        // The extracted file goes beside the input and takes its lowercased file
                        // name plus "ml", so "Models/Scene.lxf" gives "Models/scene.lxfml". Each
                        // matching entry is written to this same path and runs MapStream again,
                        // which rewrites the output file.
                        string lxfml = Path.Combine(Path.GetDirectoryName(inputFile), Path.GetFileName(inputFile).ToLower() + "ml");

                        log.Info("Extract " + entry.Name + ".");

                        FileStream extractFile = new FileStream(lxfml, FileMode.Create, FileAccess.Write);
                        byte[] buffer = new byte[4096];

                        // Copies the current entry in 4096-byte chunks. Read returning 0 marks the
                        // end of this entry, not of the archive.
                        while (true)
                        {
                            int count = zis.Read(buffer, 0, buffer.Length);
                            if (count > 0)
                                extractFile.Write(buffer, 0, count);
                            else
                                break;
                        }
                        extractFile.Close();
                        log.Info("Open " + lxfml + ".");
                        // The extracted copy is closed and then reopened for reading, so MapStream
                        // reads the complete file.
                        FileStream fs = new FileStream(lxfml, FileMode.Open, FileAccess.Read);
                        MapStream(fs);
                        fs.Close();
                        log.Info("Close " + lxfml + ".");
                        // The extracted copy is removed only after MapStream has finished reading
                        // it.
                        if (deleteLxfml)
                        {
                            File.Delete(lxfml);
                            log.Info("Delete " + lxfml + ".");
                        }
                    }
                }
                zis.Close();
            }
            else
            {
                if (inputFile.ToLower().EndsWith(".lxfml"))
                {
                    log.Info("Open " + inputFile + ".");
                    FileStream fs = new FileStream(inputFile, FileMode.Open, FileAccess.Read);
                    MapStream(fs);
                    fs.Close();
                    log.Info("Close " + inputFile + ".");
                }
                else
                {
                    throw new IOException("Input file has wrong file extention: " + inputFile);
                }
            }
            // The summary is logged at Error level, so it still appears when the log4net threshold
            // filters out Info and Warn messages.
            log.Error("");
            log.Error(okParts + " parts mapped.");
            log.Error(unkMaterial + " parts had an unknown Material; Used Main Color 16 instead.");
            log.Error(unkParts + " parts unknown.");
            log.Error(defParts + " parts defect (cann't be read correctly).");
            log.Error(nlParts + " parts are not created for LDraw yet.");
            log.Error(ptParts + " parts are waiting on the Parts Tracker.");
        }

        /// <summary>
        /// Adds every Material, Brick, Transformation and Decoration element under the root of one
        /// mapping file to the dictionaries. Other element names only log a warning, and
        /// non-element nodes are skipped. A duplicate key makes Dictionary.Add throw
        /// ArgumentException, which is caught so the first value stays. A missing file throws from
        /// the FileStream constructor and ends the run through Main's IOException handler.
        /// </summary>
        private void ReadMappings(string file)
        {
            log.Info("Open " + file + ".");
            XmlDocument map = new XmlDocument();
            // With no resolver set, Load does not fetch external DTDs or entities that the file
            // refers to.
            map.XmlResolver = null;
            FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
            map.Load(fs);
            log.Info("Read mappings...");
            XmlElement root = map.DocumentElement;
            if (root != null)
            {
                foreach (XmlNode xmlNode in root.ChildNodes)
                {
                    if (xmlNode.GetType() == typeof (XmlElement))
                    {
                        XmlElement element = (XmlElement) xmlNode;
                        switch (element.Name)
                        {
                            case "Material":
                                try
                                {
                                    // Both sides are lowercased, so lookups in ParsePartNode match
                                    // whatever case the mapping file uses.
                                    materials.Add(element.GetAttribute("lego").ToLower(),
                                                  element.GetAttribute("ldraw").ToLower());
                                }
                                catch (ArgumentException)
                                {
                                    log.Warn("Multible definitions for the Material " + element.GetAttribute("lego") +
                                             ". The first [" + materials[element.GetAttribute("lego").ToLower()] +
                                             "] will be used!");
                                }
                                break;

                            case "Brick":
                                try
                                {
                                    bricks.Add(element.GetAttribute("lego").ToLower(),
                                               element.GetAttribute("ldraw").ToLower());
                                }
                                catch (ArgumentException)
                                {
                                    log.Warn("Multible definitions for the Brick " + element.GetAttribute("lego") +
                                             ". The first [" + bricks[element.GetAttribute("lego").ToLower()] + "] will be used!");
                                }
                                break;

                            case "Transformation":
                                // Mapping offsets use their own sign pattern. The x translation is
                                // negated and y and z are kept, while the axis keeps x and negates
                                // y and z; ParseGroupNode and ParsePartNode use the reverse
                                // pattern. Translations are scaled by ldu, so tx 0.1 gives -2.5.
                                // The angle is passed as read, without the degree-to-radian factor
                                // those methods apply.
                                Transformation t = new Transformation(-ToDouble(element.GetAttribute("tx"))*ldu,
                                                                      ToDouble(element.GetAttribute("ty"))*ldu,
                                                                      ToDouble(element.GetAttribute("tz"))*ldu,
                                                                      ToDouble(element.GetAttribute("ax")),
                                                                      -ToDouble(element.GetAttribute("ay")),
                                                                      -ToDouble(element.GetAttribute("az")),
                                                                      ToDouble(element.GetAttribute("angle")));
                                try
                                {
                                    transformations.Add(element.GetAttribute("ldraw").ToLower(), t);
                                }
                                catch (ArgumentException)
                                {
                                    log.Warn("Multible definitions for the Transformation " +
                                             element.GetAttribute("ldraw") + ". The first will be used!");
                                }
                                break;

                            // Decoration keys and values keep their case, which matches the lookup
                            // in ParsePartNode, where nothing is lowercased either.
                            case "Decoration":
                                try
                                {
                                    decorations.Add(
                                        element.GetAttribute("lego") + "." + element.GetAttribute("decorationID"),
                                        element.GetAttribute("ldraw"));
                                }
                                catch (ArgumentException)
                                {
                                    log.Warn("Multible definitions for the Decoration " +
                                             element.GetAttribute("decorationID") + " for the part " +
                                             element.GetAttribute("lego") + ". The first will be used!");
                                }
                                break;

                            default:
                                log.Warn("Unparsed Node " + element.Name + " in " + file + ".");
                                break;
                        }
                    }
                }
            }
            fs.Close();
            log.Info("Close " + file + ".");
        }

        /// <summary>
        /// Converts one LDD XML document. It overwrites outputFile, builds the LD4D skeleton when
        /// requested and walks the tree through ParseLXFMLNode. It then writes a "0" line followed
        /// by the buffered part lines. sw and sb are replaced here, so each call produces a
        /// complete file and discards earlier output.
        /// </summary>
        private void MapStream(Stream stream)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(stream);

            log.Info("Open " + outputFile + " for writing.");
            sw = new StreamWriter(outputFile, false);
            sb = new StringBuilder();

            log.Info("Mapping parts...");

            XmlElement root = doc.DocumentElement;
            if (root != null)
            {
                // The version numbers are only logged; nothing later depends on them.
                int v1 = Convert.ToInt32(root.GetAttribute("versionMajor"));
                int v2 = Convert.ToInt32(root.GetAttribute("versionMinor"));
                log.Info("The input file is in version: " + v1 + "." + v2 + ".");
            }


            if (createLD4D)
            {
                // Uses the file name's text before its first dot, in the input's folder, so
                // "models/my.model.lxf" gives "models/my". The .4pj and .4pk files share this base name.
                string fileName = Path.Combine(Path.GetDirectoryName(inputFile), Path.GetFileName(inputFile).Split('.')[0]);
                // An existing .4pj is kept as it is; only the .4pk below is rebuilt on every run.
                if (!File.Exists(fileName + ".4pj"))
                {
                    StreamWriter fourPjSw = new StreamWriter(fileName + ".4pj", false);

                    fourPjSw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
                    fourPjSw.WriteLine("<LD4DStudioProject strucVer=\"1.1\">");
                    fourPjSw.WriteLine(" <Workspaces>");
                    // The project refers to the package by file name and to names defined in the
                    // .4pk, such as Animation0, Monitor0 and CameraForCharacter0. These strings
                    // must stay in step with the elements MapStream and ParseModelNode create.
                    fourPjSw.WriteLine(
                        "  <Workspace index=\"0\" curDesktop=\"Desktop\" curObject=\"packages:prj\" objToolsPos=\"left\" objToolsW=\"321\" onjInspH=\"281\">");
                    fourPjSw.WriteLine("   <Objects>");
                    fourPjSw.WriteLine("    <Object id=\"prj\" expanded=\"true\"/>");
                    fourPjSw.WriteLine("    <Object id=\"packages:prj\" expanded=\"true\"/>");
                    fourPjSw.WriteLine("    <Object id=\"package:prj:" + Path.GetFileNameWithoutExtension(fileName) +
                                       "\" expanded=\"true\"/>");
                    fourPjSw.WriteLine("    <Object id=\"animations:prj:" + Path.GetFileNameWithoutExtension(fileName) +
                                       "\" expanded=\"true\"/>");
                    fourPjSw.WriteLine("    <Object id=\"animation:prj:" + Path.GetFileNameWithoutExtension(fileName) +
                                       ":Animation0\" expanded=\"true\"/>");
                    fourPjSw.WriteLine("    <Object id=\"monitors:prj:" + Path.GetFileNameWithoutExtension(fileName) +
                                       ":Animation0\" expanded=\"true\"/>");
                    fourPjSw.WriteLine("    <Object id=\"monitor:prj:" + Path.GetFileNameWithoutExtension(fileName) +
                                       ":Animation0:Monitor0\">");
                    fourPjSw.WriteLine("     <Windows>");
                    fourPjSw.WriteLine(
                        "      <Window desktop=\"Desktop\" pos=\"1, 1, 800, 600\" order=\"0\" zOrder=\"0\" current=\"true\" aspectRatio=\"1.7800\" curMonitor=\"CameraForCharacter0\" ofsMonitor=\"CameraForCharacter0\">");
                    fourPjSw.WriteLine("       <MonitorCameras>");
                    fourPjSw.WriteLine(
                        "        <MonitorCamera name=\"CameraForCharacter0\" kbCtrlMode=\"lookat\" mouseCtrlMode=\"angles\"/>");
                    fourPjSw.WriteLine("       </MonitorCameras>");
                    fourPjSw.WriteLine("      </Window>");
                    fourPjSw.WriteLine("     </Windows>");
                    fourPjSw.WriteLine("    </Object>");
                    fourPjSw.WriteLine("   </Objects>");
                    fourPjSw.WriteLine("   <Desktops>");
                    fourPjSw.WriteLine("    <Desktop name=\"Desktop\" mode=\"tabbed\"/>");
                    fourPjSw.WriteLine("   </Desktops>");
                    fourPjSw.WriteLine("   <SearchDialog fromRoot=\"false\"/>");
                    fourPjSw.WriteLine("  </Workspace>");
                    fourPjSw.WriteLine(" </Workspaces>");
                    fourPjSw.WriteLine(" <Packages>");
                    fourPjSw.WriteLine("  <Package Name=\"" + Path.GetFileName(fileName) + ".4pk\"/>");
                    fourPjSw.WriteLine(" </Packages>");
                    fourPjSw.WriteLine(" <ClosedWindows>");
                    fourPjSw.WriteLine(
                        "  <Window pos=\"1, 1, 800, 600\" order=\"0\" zOrder=\"0\" current=\"true\" aspectRatio=\"1.7800\" curMonitor=\"CameraForCharacter0\" ofsMonitor=\"CameraForCharacter0\" objID=\"monitor:prj:" + Path.GetFileNameWithoutExtension(fileName) + ":Animation0:Monitor0\">");
                    fourPjSw.WriteLine("   <MonitorCameras>");
                    fourPjSw.WriteLine(
                        "    <MonitorCamera name=\"CameraForCharacter0\" kbCtrlMode=\"lookat\" mouseCtrlMode=\"angles\"/>");
                    fourPjSw.WriteLine("   </MonitorCameras>");
                    fourPjSw.WriteLine("  </Window>");
                    fourPjSw.WriteLine(" </ClosedWindows>");
                    fourPjSw.WriteLine("</LD4DStudioProject>");
                    fourPjSw.Close();
                }
                // The model counter is reset before the skeleton is built, so the control panel
                // below is ControlPanel0 and the first model gets Actor0 and CameraForCharacter0.
                point = 0;
                actor = 0;

                log.Info("Create " + fileName + ".4pk Document.");
                // Builds the fixed .4pk skeleton: Parts and Actors under the root, and one
                // Animation with characters, a light, cameras, a monitor, a control panel, a
                // sequence and a playback entry. The containers that are later filled per group
                // and per model are kept in fields.
                ld4dDoc = new XmlDocument();
                ld4dRoot = ld4dDoc.CreateElement("LD4DStudioPackage");
                ld4dRoot.Attributes.Append(ld4dDoc.CreateAttribute("strucVer")).InnerText = "1.1";
                ld4dDoc.AppendChild(ld4dRoot);
                ld4dDoc.InsertBefore(ld4dDoc.CreateXmlDeclaration("1.0", "UTF-8", "yes"), ld4dRoot);

                ld4dParts = ld4dDoc.CreateElement("Parts");
                ld4dRoot.AppendChild(ld4dParts);

                ld4dActors = ld4dDoc.CreateElement("Actors");
                ld4dRoot.AppendChild(ld4dActors);

                XmlElement animations = ld4dDoc.CreateElement("Animations");
                ld4dRoot.AppendChild(animations);

                XmlElement animation = ld4dDoc.CreateElement("Animation");
                animation.Attributes.Append(ld4dDoc.CreateAttribute("name")).InnerText = "Animation0";
                animation.Attributes.Append(ld4dDoc.CreateAttribute("defAspectRatio")).InnerText = "1.7800";
                animations.AppendChild(animation);

                ld4dCharacters = ld4dDoc.CreateElement("Characters");
                animation.AppendChild(ld4dCharacters);

                XmlElement lights = ld4dDoc.CreateElement("Lights");
                animation.AppendChild(lights);

                XmlElement directionalLights = ld4dDoc.CreateElement("DirectionalLights");
                lights.AppendChild(directionalLights);

                XmlElement directionLight = ld4dDoc.CreateElement("Light");
                directionLight.Attributes.Append(ld4dDoc.CreateAttribute("name")).InnerText = "Light0";
                directionalLights.AppendChild(directionLight);

                XmlElement cameras = ld4dDoc.CreateElement("Cameras");
                animation.AppendChild(cameras);

                ld4dThirdPersonCameras = ld4dDoc.CreateElement("ThirdPersonCameras");
                cameras.AppendChild(ld4dThirdPersonCameras);

                XmlElement monitors = ld4dDoc.CreateElement("Monitors");
                animation.AppendChild(monitors);

                XmlElement monitor = ld4dDoc.CreateElement("Monitor");
                monitor.Attributes.Append(ld4dDoc.CreateAttribute("name")).InnerText = "Monitor0";
                monitors.AppendChild(monitor);

                XmlElement monitorCameras = ld4dDoc.CreateElement("MonitorCameras");
                monitor.AppendChild(monitorCameras);


                XmlElement monitorCamera = ld4dDoc.CreateElement("MonitorCamera");
                monitorCamera.Attributes.Append(ld4dDoc.CreateAttribute("cameraName")).InnerText =
                    "CameraForCharacter0";
                monitorCameras.AppendChild(monitorCamera);


                XmlElement controlPanels = ld4dDoc.CreateElement("ControlPanels");
                animation.AppendChild(controlPanels);

                XmlElement controlPanel = ld4dDoc.CreateElement("ControlPanel");
                controlPanel.Attributes.Append(ld4dDoc.CreateAttribute("name")).InnerText = "ControlPanel" + actor;
                controlPanels.AppendChild(controlPanel);

                ld4dControlGroups = ld4dDoc.CreateElement("Groups");
                controlPanel.AppendChild(ld4dControlGroups);

                XmlElement sequences = ld4dDoc.CreateElement("Sequences");
                animation.AppendChild(sequences);

                XmlElement sequence = ld4dDoc.CreateElement("Sequence");
                sequence.Attributes.Append(ld4dDoc.CreateAttribute("name")).InnerText = "Sequence0";
                sequence.Attributes.Append(ld4dDoc.CreateAttribute("duration")).InnerText = "4000";
                sequence.Attributes.Append(ld4dDoc.CreateAttribute("nonStop")).InnerText = "true";
                sequences.AppendChild(sequence);

                XmlElement channels = ld4dDoc.CreateElement("Channels");
                sequence.AppendChild(channels);

                XmlElement channel = ld4dDoc.CreateElement("Channel");
                channel.Attributes.Append(ld4dDoc.CreateAttribute("name")).InnerText = "Channel0";
                channels.AppendChild(channel);

                XmlElement playback = ld4dDoc.CreateElement("Playback");
                playback.Attributes.Append(ld4dDoc.CreateAttribute("sequence")).InnerText = "Sequence0";
                playback.Attributes.Append(ld4dDoc.CreateAttribute("outputCam")).InnerText = "Camera0";
                playback.Attributes.Append(ld4dDoc.CreateAttribute("fps")).InnerText = "25";
                animation.AppendChild(playback);
            }
            // This call must come after the skeleton exists, because group, model and joint
            // parsing append to the ld4d fields when createLD4D is set.
            ParseLXFMLNode(root);

            if (createLD4D)
            {
                // The package is saved beside the input under the same base name as the .4pj, so
                // models/car.lxf gives models/car.4pk.
                ld4dDoc.Save(Path.Combine(Path.GetDirectoryName(inputFile), Path.GetFileName(inputFile).Split('.')[0]) + ".4pk");
                log.Info("Save " + Path.Combine(Path.GetDirectoryName(inputFile), Path.GetFileName(inputFile).Split('.')[0]) + ".4pk");
            }

            // The "0" line separates the main model from the buffered lines. In MPD mode those
            // lines start with the first submodel's FILE header.
            sw.WriteLine("0");
            sw.Write(sb.ToString());
            sw.Close();
            log.Info("Close " + outputFile + ".");
        }

        /// <summary>
        /// Writes the header lines for the root element, then handles only its Meta and Scene
        /// children, in document order; other children are ignored. In MPD mode the main model gets
        /// its own FILE line named after the output file, so the submodels written later belong to
        /// the same file.
        /// </summary>
        private void ParseLXFMLNode(XmlElement root)
        {
            if (createMpd)
            {
                sw.WriteLine("0 FILE " + Path.GetFileName(outputFile));
            }
            // The root's name attribute goes out as a plain LDraw comment line.
            sw.WriteLine("0 " + root.GetAttribute("name"));
            sw.WriteLine("0 Name: " + Path.GetFileName(outputFile));
            foreach (XmlNode node in root.ChildNodes)
            {
                if (node.GetType() == typeof (XmlElement))
                {
                    switch (node.Name)
                    {
                        case "Meta":
                            ParseMetaNode(node);
                            break;
                        case "Scene":
                            ParseSceneNode(node);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Only Author children of Meta produce output; any other metadata is skipped.
        /// </summary>
        private void ParseMetaNode(XmlNode meta)
        {
            foreach (XmlNode node in meta.ChildNodes)
            {
                if (node.GetType() == typeof (XmlElement))
                {
                    switch (node.Name)
                    {
                        case "Author":
                            ParseAuthorNode((XmlElement) node);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the author's name attribute as an LDraw Author header line.
        /// </summary>
        private void ParseAuthorNode(XmlElement author)
        {
            sw.WriteLine("0 Author: " + author.GetAttribute("name"));
        }

        /// <summary>
        /// Handles only Model children. Each one produces its own block and, in LD4D mode, its own
        /// actor.
        /// </summary>
        private void ParseSceneNode(XmlNode scene)
        {
            // Three LDraw line primitives mark the coordinate axes, each 200 LDU long from the
            // origin along x, y and z, in colours 1, 2 and 3.
            if (drawAxis)
            {
                sw.WriteLine("2 1 0 0 0 200 0 0");
                sw.WriteLine("2 2 0 0 0 0 200 0");
                sw.WriteLine("2 3 0 0 0 0 0 200");
            }
            foreach (XmlNode node in scene.ChildNodes)
            {
                if (node.GetType() == typeof (XmlElement))
                {
                    switch (node.Name)
                    {
                        case "Model":
                            ParseModelNode(node);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes a separator line, then parses the model's groups and joints. In LD4D mode it
        /// first creates this model's Actor, control group and six character controls. Afterwards
        /// it creates the Character and camera, placed at the first group's position and angles,
        /// and builds the joint tree. Joints need the groups they refer to, so Group elements must
        /// come before Joint elements in the model.
        /// </summary>
        private void ParseModelNode(XmlNode model)
        {
            XmlElement ld4dActor = null;
            Group mainGroup = null;

            sw.WriteLine("0");
            if (createLD4D)
            {
                // A fresh graph for each model. ParseGroupNode adds nodes and ParseJointNode adds
                // edges to whichever graph is current.
                ld4dGraph = new Graph<Group, Joint>();

                // centerPoint refers to the "Center" point that ParseGroupNode gives every group's
                // Part.
                ld4dActor = ld4dDoc.CreateElement("Actor");
                ld4dActor.Attributes.Append(ld4dDoc.CreateAttribute("name")).InnerText = "Actor" + actor;
                ld4dActor.Attributes.Append(ld4dDoc.CreateAttribute("centerPoint")).InnerText = "Center";
                ld4dActors.AppendChild(ld4dActor);

                XmlElement group = ld4dDoc.CreateElement("Group");
                group.Attributes.Append(ld4dDoc.CreateAttribute("name")).InnerText = "ControlGroup" + actor;
                ld4dControlGroups.AppendChild(group);

                // ld4dControls is a field because the joint builders add their per-joint controls
                // to the group of the model currently being parsed.
                ld4dControls = ld4dDoc.CreateElement("Controls");
                group.AppendChild(ld4dControls);

                //X-Rotation
                XmlElement control = ld4dDoc.CreateElement("Control");
                control.Attributes.Append(ld4dDoc.CreateAttribute("aniElmName")).InnerText = "Character" + actor +
                                                                                             ".angle.x";
                control.Attributes.Append(ld4dDoc.CreateAttribute("tagColor")).InnerText = "0000FF00";
                ld4dControls.AppendChild(control);

                //Y-Rotation
                control = ld4dDoc.CreateElement("Control");
                control.Attributes.Append(ld4dDoc.CreateAttribute("aniElmName")).InnerText = "Character" + actor +
                                                                                             ".angle.y";
                control.Attributes.Append(ld4dDoc.CreateAttribute("tagColor")).InnerText = "0000FF00";
                ld4dControls.AppendChild(control);

                //Z-Rotation
                control = ld4dDoc.CreateElement("Control");
                control.Attributes.Append(ld4dDoc.CreateAttribute("aniElmName")).InnerText = "Character" + actor +
                                                                                             ".angle.z";
                control.Attributes.Append(ld4dDoc.CreateAttribute("tagColor")).InnerText = "0000FF00";
                ld4dControls.AppendChild(control);

                //X-Position
                control = ld4dDoc.CreateElement("Control");
                control.Attributes.Append(ld4dDoc.CreateAttribute("aniElmName")).InnerText = "Character" + actor +
                                                                                             ".position.x";
                control.Attributes.Append(ld4dDoc.CreateAttribute("tagColor")).InnerText = "00FF0000";
                ld4dControls.AppendChild(control);

                //Y-Position
                control = ld4dDoc.CreateElement("Control");
                control.Attributes.Append(ld4dDoc.CreateAttribute("aniElmName")).InnerText = "Character" + actor +
                                                                                             ".position.y";
                control.Attributes.Append(ld4dDoc.CreateAttribute("tagColor")).InnerText = "00FF0000";
                ld4dControls.AppendChild(control);

                //Z-Position
                control = ld4dDoc.CreateElement("Control");
                control.Attributes.Append(ld4dDoc.CreateAttribute("aniElmName")).InnerText = "Character" + actor +
                                                                                             ".position.z";
                control.Attributes.Append(ld4dDoc.CreateAttribute("tagColor")).InnerText = "00FF0000";
                ld4dControls.AppendChild(control);
            }
            foreach (XmlNode node in model.ChildNodes)
            {
                if (node.GetType() == typeof (XmlElement))
                {
                    switch (node.Name)
                    {
                        case "Group":
                            Group group = ParseGroupNode((XmlElement) node);
                            if (createLD4D)
                            {
                                // Only the first Group in the model becomes the main group; it
                                // supplies mainPart and the character's position and angles.
                                if (mainGroup == null)
                                {
                                    mainGroup = group;
                                }
                            }
                            break;
                        // Joints are ignored outside LD4D mode; they have no effect on the LDraw
                        // output.
                        case "Joint":
                            if (createLD4D)
                                ParseJointNode((XmlElement) node);
                            break;
                    }
                }
            }

            if (createLD4D)
            {
                // A model without any group gets no mainPart on its actor and no Angles element on
                // its character, and its Position stays empty.
                if (ld4dActor != null)
                    if (mainGroup != null)
                        ld4dActor.Attributes.Append(ld4dDoc.CreateAttribute("mainPart")).InnerText = "SubModel" +
                                                                                                      mainGroup.Name;

                XmlElement character = ld4dDoc.CreateElement("Character");
                character.Attributes.Append(ld4dDoc.CreateAttribute("name")).InnerText = "Character" + actor;
                character.Attributes.Append(ld4dDoc.CreateAttribute("actorName")).InnerText = "Actor" + actor;
                character.Attributes.Append(ld4dDoc.CreateAttribute("renderMode")).InnerText = "full";
                ld4dCharacters.AppendChild(character);

                XmlElement characterJoints = ld4dDoc.CreateElement("CharacterJoints");
                character.AppendChild(characterJoints);

                XmlElement position = ld4dDoc.CreateElement("Position");
                character.AppendChild(position);

                XmlElement camera = ld4dDoc.CreateElement("Camera");
                camera.Attributes.Append(ld4dDoc.CreateAttribute("name")).InnerText = "CameraForCharacter" + actor;
                ld4dThirdPersonCameras.AppendChild(camera);

                XmlElement lookAt = ld4dDoc.CreateElement("LookAt");
                camera.AppendChild(lookAt);

                if (mainGroup != null)
                {
                    XmlElement x = ld4dDoc.CreateElement("X");
                    // Rounded numbers are turned into text with the current culture, and any comma
                    // is then replaced by a dot. A decimal-comma culture therefore still writes
                    // 12.5 rather than 12,5.
                    x.Attributes.Append(ld4dDoc.CreateAttribute("value")).InnerText =
                        Math.Round(mainGroup.tx, digits).ToString().Replace(',', '.');
                    x.Attributes.Append(ld4dDoc.CreateAttribute("rest")).InnerText =
                        Math.Round(mainGroup.tx, digits).ToString().Replace(',', '.');
                    position.AppendChild(x);
                    // A clone is needed because appending the same node would move it out of
                    // Position. LookAt and Position get equal but separate X, Y and Z elements.
                    lookAt.AppendChild(x.CloneNode(true));

                    XmlElement y = ld4dDoc.CreateElement("Y");
                    y.Attributes.Append(ld4dDoc.CreateAttribute("value")).InnerText =
                        Math.Round(mainGroup.ty, digits).ToString().Replace(',', '.');
                    y.Attributes.Append(ld4dDoc.CreateAttribute("rest")).InnerText =
                        Math.Round(mainGroup.ty, digits).ToString().Replace(',', '.');
                    position.AppendChild(y);
                    lookAt.AppendChild(y.CloneNode(true));

                    XmlElement z = ld4dDoc.CreateElement("Z");
                    z.Attributes.Append(ld4dDoc.CreateAttribute("value")).InnerText =
                        Math.Round(mainGroup.tz, digits).ToString().Replace(',', '.');
                    z.Attributes.Append(ld4dDoc.CreateAttribute("rest")).InnerText =
                        Math.Round(mainGroup.tz, digits).ToString().Replace(',', '.');
                    position.AppendChild(z);
                    lookAt.AppendChild(z.CloneNode(true));

                    XmlElement angles = ld4dDoc.CreateElement("Angles");
                    character.AppendChild(angles);

                    // The angles come from the group's matrix through GetAngleX, GetAngleY and
                    // GetAngleZ; value and rest carry the same number.
                    x = ld4dDoc.CreateElement("X");
                    x.Attributes.Append(ld4dDoc.CreateAttribute("value")).InnerText =
                        Math.Round(mainGroup.matrix.GetAngleX(), digits).ToString().Replace(',', '.');
                    x.Attributes.Append(ld4dDoc.CreateAttribute("rest")).InnerText =
                        Math.Round(mainGroup.matrix.GetAngleX(), digits).ToString().Replace(',', '.');
                    angles.AppendChild(x);

                    y = ld4dDoc.CreateElement("Y");
                    y.Attributes.Append(ld4dDoc.CreateAttribute("value")).InnerText =
                        Math.Round(mainGroup.matrix.GetAngleY(), digits).ToString().Replace(',', '.');
                    y.Attributes.Append(ld4dDoc.CreateAttribute("rest")).InnerText =
                        Math.Round(mainGroup.matrix.GetAngleY(), digits).ToString().Replace(',', '.');
                    angles.AppendChild(y);

                    z = ld4dDoc.CreateElement("Z");
                    z.Attributes.Append(ld4dDoc.CreateAttribute("value")).InnerText =
                        Math.Round(mainGroup.matrix.GetAngleZ(), digits).ToString().Replace(',', '.');
                    z.Attributes.Append(ld4dDoc.CreateAttribute("rest")).InnerText =
                        Math.Round(mainGroup.matrix.GetAngleZ(), digits).ToString().Replace(',', '.');
                    angles.AppendChild(z);
                }

                // The walk starts at one end of the first edge. CompareTo < 1 picks From unless To
                // compares lower, so a tie chooses From. Only joints that BuildJoints reaches from
                // that group are built.
                Edge<Group, Joint> edge = ld4dGraph.GetFirstEdge();
                if (edge != null)
                {
                    Group n = edge.From.CompareTo(edge.To) < 1 ? edge.From : edge.To;
                    n.Visited = true;
                    BuildJoints(n, ld4dActor, characterJoints);
                }

                // actor only advances in LD4D mode, where the names use it.
                actor++;
            }
        }

        /// <summary>
        /// Depth-first walk over the joints that leave n. For each edge it adds a point at both
        /// joint ends, a Joint under the parent, and a CharacterJoint in the flat list. The parent
        /// is the Actor at the top level and the previous Joint below it. It then removes the edge
        /// and recurses into the other group if that group was not yet visited. Visited flags on
        /// the groups stop the walk from entering a group twice.
        /// </summary>
        private void BuildJoints(Group n, XmlNode ld4dActor, XmlNode ld4dCharacterJoints)
        {
            foreach (Edge<Group, Joint> edge in ld4dGraph.GetEdgesFrom(n))
            {
                // When both ends are already visited, the edge would close a loop, so it is
                // dropped without creating points or a joint.
                if (edge.To.Visited && edge.From.Visited)
                {
                    log.Warn("Cycle!");
                    ld4dGraph.RemoveEdge(edge.From, edge.To);
                    continue;
                }

                // Both points take the name Point<joint>, one in each group's Points list, which
                // is why the Joint uses the same name for fromPoint and toPoint.
                CreatePoint(edge.Value.From);
                CreatePoint(edge.Value.To);

                XmlElement ld4dJoint = ld4dDoc.CreateElement("Joint");
                ld4dJoint.Attributes.Append(ld4dDoc.CreateAttribute("name")).InnerText = "Joint" + joint;
                ld4dJoint.Attributes.Append(ld4dDoc.CreateAttribute("fromPoint")).InnerText = "Point" + joint;
                ld4dJoint.Attributes.Append(ld4dDoc.CreateAttribute("toPart")).InnerText = "SubModel" + edge.To.Name;
                ld4dJoint.Attributes.Append(ld4dDoc.CreateAttribute("toPoint")).InnerText = "Point" + joint;
                // Appending to the given parent nests each joint under the joint through which its
                // group was reached.
                ld4dActor.AppendChild(ld4dJoint);

                XmlElement ld4dCharacterJoint = ld4dDoc.CreateElement("CharacterJoint");
                ld4dCharacterJoint.Attributes.Append(ld4dDoc.CreateAttribute("actorJointName")).InnerText = "Joint" +
                                                                                                            joint;
                ld4dCharacterJoints.AppendChild(ld4dCharacterJoint);

                // ParseJointNode only adds hinge and ball edges; the type decides which Angle
                // elements and controls are added.
                if (edge.Value.Type == "hinge")
                {
                    BuildHingeJoint(edge, ld4dJoint, ld4dCharacterJoint);
                }
                else if (edge.Value.Type == "ball")
                {
                    BuildBallJoint(edge, ld4dJoint, ld4dCharacterJoint);
                }

                // The counter is raised after the builders, which use the current value in their
                // control names, and before the recursion, so a child joint gets the next number.
                joint++;
                // The group is marked before recursing, so the child's own walk treats an edge
                // back into this group as a loop.
                if (!edge.To.Visited)
                {
                    edge.To.Visited = true;
                    ld4dGraph.RemoveEdge(edge.From, edge.To);
                    BuildJoints(edge.To, ld4dJoint, ld4dCharacterJoints);
                }
                else
                {
                    ld4dGraph.RemoveEdge(edge.From, edge.To);
                    log.Warn("flase");
                }
            }
        }

        /// <summary>
        /// Gives a ball joint three enabled rotation axes with no value or rest numbers. It adds
        /// one control per axis to the current model's control group, tagged 0000FFFF, 00FF00FF and
        /// 000000FF for x, y and z, and logs that ball joints are not supported.
        /// </summary>
        private void BuildBallJoint(Edge<Group, Joint> edge, XmlNode ld4dJoint, XmlNode ld4dCharacterJoint)
        {
            Vector A = edge.From.matrix.Mul(edge.Value.From.A);
            Vector B = edge.To.matrix.Mul(edge.Value.To.A);
            Vector YA = edge.From.matrix.Mul(edge.Value.From.Y);
            Vector YB = edge.To.matrix.Mul(edge.Value.To.Y);
            Vector ZA = edge.From.matrix.Mul(edge.Value.From.Z);
            Vector ZB = edge.To.matrix.Mul(edge.Value.To.Z);

            XmlElement ld4dAngle = ld4dDoc.CreateElement("Angle");
            ld4dCharacterJoint.AppendChild(ld4dAngle);

            XmlElement ld4dControl = ld4dDoc.CreateElement("Control");
            ld4dControl.Attributes.Append(ld4dDoc.CreateAttribute("aniElmName")).InnerText = "Character" + actor +
                                                                                              ".joint.Joint" + joint +
                                                                                              ".angle.x";
            ld4dControl.Attributes.Append(ld4dDoc.CreateAttribute("tagColor")).InnerText = "0000FFFF";
            ld4dControls.AppendChild(ld4dControl);

            ld4dControl = ld4dDoc.CreateElement("Control");
            ld4dControl.Attributes.Append(ld4dDoc.CreateAttribute("aniElmName")).InnerText = "Character" + actor +
                                                                                              ".joint.Joint" + joint +
                                                                                              ".angle.y";
            ld4dControl.Attributes.Append(ld4dDoc.CreateAttribute("tagColor")).InnerText = "00FF00FF";
            ld4dControls.AppendChild(ld4dControl);

            ld4dControl = ld4dDoc.CreateElement("Control");
            ld4dControl.Attributes.Append(ld4dDoc.CreateAttribute("aniElmName")).InnerText = "Character" + actor +
                                                                                              ".joint.Joint" + joint +
                                                                                              ".angle.z";
            ld4dControl.Attributes.Append(ld4dDoc.CreateAttribute("tagColor")).InnerText = "000000FF";
            ld4dControls.AppendChild(ld4dControl);


            ld4dAngle = ld4dDoc.CreateElement("Angles");
            ld4dJoint.AppendChild(ld4dAngle);

            XmlElement ld4dX = ld4dDoc.CreateElement("X");
            ld4dX.Attributes.Append(ld4dDoc.CreateAttribute("enabled")).InnerText = "true";
            ld4dAngle.AppendChild(ld4dX);

            XmlElement ld4dY = ld4dDoc.CreateElement("Y");
            ld4dY.Attributes.Append(ld4dDoc.CreateAttribute("enabled")).InnerText = "true";
            ld4dAngle.AppendChild(ld4dY);

            XmlElement ld4dZ = ld4dDoc.CreateElement("Z");
            ld4dZ.Attributes.Append(ld4dDoc.CreateAttribute("enabled")).InnerText = "true";
            ld4dAngle.AppendChild(ld4dZ);

            log.Warn("Joint type ball is not supported yet!");
        }

        /// <summary>
        /// Turns a hinge into a single Z rotation. Its value and rest equal the angle between the Z
        /// vectors of the two ends, both in model orientation, and the sign comes from comparing
        /// KreuzProdukt of those vectors with the hinge axis A. One control for angle.z is added to
        /// the current model's control group.
        /// </summary>
        private void BuildHingeJoint(Edge<Group, Joint> edge, XmlNode ld4dJoint, XmlNode ld4dCharacterJoint)
        {
            // Each end's local vectors are multiplied by its own group's matrix, so both ends are
            // compared in the same frame.
            Vector A = edge.From.matrix.Mul(edge.Value.From.A);
            Vector ZA = edge.From.matrix.Mul(edge.Value.From.Z);
            Vector ZB = edge.To.matrix.Mul(edge.Value.To.Z);

            // The factor 180/π turns the radian angle into degrees before rounding; with four
            // digits, 1.5708 becomes 90.0002.
            double angle = Math.Round(Vector.Angle(ZA, ZB)*57.295779513082320876798154814114, digits);
            // At exactly 0 or 180 no sign is decided and the angle stays positive. Otherwise the
            // angle stays positive if KreuzProdukt(ZA, ZB) matches A's signs, becomes negative if
            // KreuzProdukt(ZB, ZA) does, and a warning is logged if neither matches. The angle is
            // rounded first, so a value within rounding of 0 or 180 also skips the test.
            if (angle != 0 && angle != 180)
            {
                if (Vector.KreuzProdukt(ZA, ZB).IsSignEqual(A, digits))
                {
                }
                else if (Vector.KreuzProdukt(ZB, ZA).IsSignEqual(A, digits))
                {
                    angle = -angle;
                }
                else
                {
                    log.Warn("There may be a wrong sign to the Joint value between the Points " + joint + ".");
                }
            }

            // The rest angle goes both into the character joint and into the actor joint's Angles
            // element, where Z is the only axis enabled.
            XmlElement ld4dAngle = ld4dDoc.CreateElement("Angle");
            ld4dCharacterJoint.AppendChild(ld4dAngle);

            XmlElement ld4dZ = ld4dDoc.CreateElement("Z");
            ld4dZ.Attributes.Append(ld4dDoc.CreateAttribute("value")).InnerText =
                Math.Round(angle, digits).ToString().Replace(',', '.');
            ld4dZ.Attributes.Append(ld4dDoc.CreateAttribute("rest")).InnerText =
                Math.Round(angle, digits).ToString().Replace(',', '.');
            ld4dAngle.AppendChild(ld4dZ);

            XmlElement ld4dControl = ld4dDoc.CreateElement("Control");
            ld4dControl.Attributes.Append(ld4dDoc.CreateAttribute("aniElmName")).InnerText = "Character" + actor +
                                                                                              ".joint.Joint" + joint +
                                                                                              ".angle.z";
            ld4dControl.Attributes.Append(ld4dDoc.CreateAttribute("tagColor")).InnerText = "000000FF";
            ld4dControls.AppendChild(ld4dControl);

            ld4dAngle = ld4dDoc.CreateElement("Angles");
            ld4dJoint.AppendChild(ld4dAngle);

            ld4dZ = ld4dDoc.CreateElement("Z");
            ld4dZ.Attributes.Append(ld4dDoc.CreateAttribute("enabled")).InnerText = "true";
            ld4dZ.Attributes.Append(ld4dDoc.CreateAttribute("rest")).InnerText =
                Math.Round(angle, digits).ToString().Replace(',', '.');
            ld4dAngle.AppendChild(ld4dZ);
        }

        /// <summary>
        /// Adds a point for one joint end to the Points list of that end's group. The position is
        /// the end's translation, and the orientation is a matrix built from its Z, Y and A
        /// vectors. Both are written with four decimals, whatever digits is set to.
        /// </summary>
        private void CreatePoint(GroupRef groupRef)
        {
            // Arguments go by component: the x components of Z, Y and A, then their y components,
            // then their z components.
            Matrix matrix = new Matrix(
                groupRef.Z.x, groupRef.Y.x, groupRef.A.x,
                groupRef.Z.y, groupRef.Y.y, groupRef.A.y,
                groupRef.Z.z, groupRef.Y.z, groupRef.A.z);

            // The group is known to exist here. ParseJointNode already resolved it in groups, and
            // in LD4D mode ParseGroupNode fills groups and ld4dGroups together.
            XmlElement partPoints = ld4dGroups[groupRef.Group];

            XmlElement point = ld4dDoc.CreateElement("Point");
            point.Attributes.Append(ld4dDoc.CreateAttribute("name")).InnerText = "Point" + joint;
            // Commas become dots before spaces become commas. If ToString gave "1,5 0 -2" under a
            // decimal-comma culture, the result is "1.5,0,-2"; in the other order every separator
            // would end up as a dot.
            point.Attributes.Append(ld4dDoc.CreateAttribute("position")).InnerText =
                groupRef.T.ToString(4).Replace(',', '.').Replace(' ', ',');
            point.Attributes.Append(ld4dDoc.CreateAttribute("orientation")).InnerText =
                matrix.ToString(4).Replace(',', '.').Replace(' ', ',');
            partPoints.AppendChild(point);
        }

        /// <summary>
        /// Records a hinge or ball joint as an edge between the two groups it links, carrying both
        /// end references and the type; other types are logged and skipped. The first two child
        /// nodes must be the two end elements, and both groups must already have been parsed, or
        /// the cast or the groups lookup throws.
        /// </summary>
        private void ParseJointNode(XmlElement lddJoint)
        {
            if (lddJoint.GetAttribute("type") == "hinge" || lddJoint.GetAttribute("type") == "ball")
            {
                GroupRef groupRef1 = ParseGroupRefNode((XmlElement) lddJoint.ChildNodes[0]);
                GroupRef groupRef2 = ParseGroupRefNode((XmlElement) lddJoint.ChildNodes[1]);

                Group one = groups[groupRef1.Group];
                Group two = groups[groupRef2.Group];

                // The edge runs from the group of the first child reference to the group of the
                // second.
                ld4dGraph.AddEdge(one, two, new Joint(groupRef1, groupRef2, lddJoint.GetAttribute("type")));
            }
            else
            {
                log.Warn("Joint type " + lddJoint.GetAttribute("type") + " is not supported yet!");
            }
        }

        /// <summary>
        /// Reads one joint end: the group it belongs to, its position scaled by ldu with y and z
        /// negated, and the A and Z vectors with x negated, the same conversion ParseGroupNode
        /// uses. For tx 0.4, ty 0.8, tz -0.2 the position is (10, -20, 5). Y is not read from the
        /// file but computed from A and Z with KreuzProdukt.
        /// </summary>
        private GroupRef ParseGroupRefNode(XmlElement node)
        {
            GroupRef groupRef = new GroupRef();
            groupRef.Group = node.GetAttribute("groupRef");
            groupRef.T = new Vector(
                ToDouble(node.GetAttribute("tx"))*ldu,
                -ToDouble(node.GetAttribute("ty"))*ldu,
                -ToDouble(node.GetAttribute("tz"))*ldu);
            groupRef.A = new Vector(
                -ToDouble(node.GetAttribute("ax")),
                ToDouble(node.GetAttribute("ay")),
                ToDouble(node.GetAttribute("az")));
            groupRef.Z = new Vector(
                -ToDouble(node.GetAttribute("zx")),
                ToDouble(node.GetAttribute("zy")),
                ToDouble(node.GetAttribute("zz")));
            groupRef.Y = Vector.KreuzProdukt(groupRef.A, groupRef.Z);

            return groupRef;
        }

        /// <summary>
        /// Creates a Group from an LDD group's translation, axis and angle, and registers it under
        /// its refID. In MPD mode it writes the group's reference line and FILE header; in LD4D
        /// mode it creates the group's Part and graph node. It then maps each Part child with the
        /// group's transformation and ignores all other children.
        /// </summary>
        private Group ParseGroupNode(XmlElement groupNode)
        {
            // LDD values become LDraw ones by scaling the translation with ldu and negating its y
            // and z, and by negating x of the axis. tx 0.8, ty 0.96, tz -0.4 gives (20, -24, 10).
            // An angle of 90 degrees becomes π/2.
            Group group = new Group(
                ToDouble(groupNode.GetAttribute("tx"))*ldu,
                -ToDouble(groupNode.GetAttribute("ty"))*ldu,
                -ToDouble(groupNode.GetAttribute("tz"))*ldu,
                -ToDouble(groupNode.GetAttribute("ax")),
                ToDouble(groupNode.GetAttribute("ay")),
                ToDouble(groupNode.GetAttribute("az")),
                (Math.PI/180)*ToDouble(groupNode.GetAttribute("angle")),
                groupNode.GetAttribute("refID"));
            // Add throws on a repeated refID, and only Main's general handler catches it, so the
            // run stops.
            groups.Add(groupNode.GetAttribute("refID"), group);

            if (createMpd)
            {
                // The reference line uses colour 16 and the group's transformation, so the
                // submodel is placed once here and its parts stay in group-local coordinates.
                sw.WriteLine("1 16 " + group.ToString(digits).Replace(',', '.') + " SubModel" +
                             groupNode.GetAttribute("refID") + ".ldr");
                // The FILE header goes into sb, and the part lines that ParsePartNode adds
                // afterwards follow it, so each submodel's parts sit under their own header.
                sb.AppendLine("0 FILE SubModel" + groupNode.GetAttribute("refID") + ".ldr");
            }

            if (createLD4D)
            {
                XmlElement part = ld4dDoc.CreateElement("Part");
                part.Attributes.Append(ld4dDoc.CreateAttribute("name")).InnerText = "SubModel" +
                                                                                    groupNode.GetAttribute("refID");
                // fileName points with "?" at the submodel inside the output file, so LD4D output
                // depends on MPD mode being on; Main's -ld4d switch turns on both.
                part.Attributes.Append(ld4dDoc.CreateAttribute("fileName")).InnerText = Path.GetFileName(outputFile) +
                                                                                        "?SubModel" +
                                                                                        groupNode.GetAttribute(
                                                                                            "refID") + ".ldr";
                ld4dParts.AppendChild(part);

                XmlElement points = ld4dDoc.CreateElement("Points");
                part.AppendChild(points);

                // Each part gets a Center point at its origin, which the Actor's centerPoint
                // refers to.
                XmlElement point = ld4dDoc.CreateElement("Point");
                point.Attributes.Append(ld4dDoc.CreateAttribute("name")).InnerText = "Center";
                point.Attributes.Append(ld4dDoc.CreateAttribute("position")).InnerText = "0, 0, 0";
                points.AppendChild(point);

                ld4dGroups.Add(groupNode.GetAttribute("refID"), points);
                ld4dGraph.AddNode(group);
            }

            foreach (XmlNode node in groupNode.ChildNodes)
            {
                if (node.GetType() == typeof (XmlElement))
                {
                    switch (node.Name)
                    {
                        case "Part":
                            ParsePartNode((XmlElement) node, group);
                            break;
                        default:
                            break;
                    }
                }
            }
            return group;
        }

        /// <summary>
        /// Maps one LDD part to an LDraw line in sb, or to a "0 Missing Part" comment when it
        /// cannot be placed. The design ID is looked up in bricks, with "&lt;id&gt;.dat" as the
        /// fallback, and the result must have an entry in transformations. The line's orientation
        /// and position combine the mapping offset, the part's own transformation and, outside MPD
        /// mode, the group's.
        /// </summary>
        private void ParsePartNode(XmlElement part, Transformation groupTransformation)
        {
            string decoration = string.Empty;
            // If several Decoration children match, the last one found wins. An unknown decoration
            // only logs a warning and leaves any earlier match in place.
            foreach (XmlNode node in part.ChildNodes)
            {
                if (node.GetType() == typeof (XmlElement))
                {
                    switch (node.Name)
                    {
                        case "Decoration":
                            XmlElement decorationElement = (XmlElement) node;
                            try
                            {
                                decoration = decorations[
                                    part.GetAttribute("designID") + "." + decorationElement.GetAttribute("decorationID")];
                            }
                            catch (KeyNotFoundException)
                            {
                                log.Warn("Unknown decoration [" + decorationElement.GetAttribute("decorationID") +
                                         "] for part " + part.GetAttribute("designID") +
                                         ". Try to use undecorated Part!");
                            }
                            break;
                        default:
                            break;
                    }
                }
            }

            string brickToMap;
            if (bricks.ContainsKey(part.GetAttribute("designID").ToLower()))
            {
                brickToMap = bricks[part.GetAttribute("designID").ToLower()];
                // The markers "pt" and "nl" stand for parts with no LDraw file yet. They are
                // counted separately and produce only a comment line.
                if (brickToMap == "pt")
                {
                    ptParts++;
                    log.Info("The Part " + part.GetAttribute("designID").ToLower() +
                             " is not available in LDraw yet. No mapping.");
                    sb.AppendLine("0 Missing Part (the part " + part.GetAttribute("designID").ToLower() +
                                  " waits on the parts tracker.)");
                    return;
                }
                if (brickToMap == "nl")
                {
                    nlParts++;
                    log.Info("The Part " + part.GetAttribute("designID").ToLower() +
                             " is not available in LDraw yet. No mapping.");
                    sb.AppendLine("0 Missing Part (the part " + part.GetAttribute("designID").ToLower() +
                                  " is not created yet.)");
                    return;
                }

                log.Debug("Map brick from " + part.GetAttribute("designID") + " to " + brickToMap);
            }
            else
            {
                // An unmapped design ID is used directly as an LDraw file name, so "3001" becomes
                // "3001.dat"; it still needs a transformation entry below.
                brickToMap = part.GetAttribute("designID").ToLower() + ".dat";
                log.Debug("Added file extention to brick: " + brickToMap);
            }

            // transformations is keyed by the LDraw name, so both mapped names and the .dat
            // fallback must appear as ldraw attributes of Transformation entries in a mapping
            // file.
            if (transformations.ContainsKey(brickToMap))
            {
                try
                {
                    // Uses the same scene conversion as ParseGroupNode: the y and z translation
                    // and the x axis are negated, the translation is multiplied by ldu, and the
                    // angle is in radians.
                    Transformation partTrans =
                        new Transformation(ToDouble(part.GetAttribute("tx"))*ldu,
                                           -ToDouble(part.GetAttribute("ty"))*ldu,
                                           -ToDouble(part.GetAttribute("tz"))*ldu,
                                           -ToDouble(part.GetAttribute("ax")),
                                           ToDouble(part.GetAttribute("ay")),
                                           ToDouble(part.GetAttribute("az")),
                                           (Math.PI/180)*ToDouble(part.GetAttribute("angle")));

                    string materialToMap;

                    try
                    {
                        // The indexer throws KeyNotFoundException for an unknown material, which
                        // is caught below to fall back to colour 16.
                        materialToMap = materials[part.GetAttribute("materialID").ToLower()];
                    }
                    catch (KeyNotFoundException)
                    {
                        unkMaterial++;
                        log.Warn("The Material " + part.GetAttribute("materialID") + " used by the Part " +
                                 brickToMap + " is not known. Using Main Color 16!");
                        materialToMap = "16";
                    }

                    // The transformation is looked up by brickToMap before the decoration replaces
                    // the name, so a decorated file uses the plain part's offset.
                    Brick brick = new Brick(brickToMap, materialToMap);
                    if (decoration != string.Empty)
                    {
                        brick.name = decoration;
                    }
                    // Rotations are applied in order: the mapping's orientation first, then the
                    // part's own.
                    brick.rotate(transformations[brickToMap].matrix);

                    brick.rotate(partTrans.matrix);

                    // In MPD mode the part stays in its group's frame. Its position is the part's
                    // translation plus the mapping offset turned by the mapping matrix and then by
                    // the part matrix. Otherwise the group's rotation is applied as well, and the
                    // position becomes the group translation plus the group matrix times (part
                    // translation plus the turned mapping offset), which places the part in model
                    // coordinates.
                    if (createMpd)
                    {
                        brick.transform(partTrans.vector);
                        brick.transform(partTrans.matrix.Mul(transformations[brickToMap].matrix.Mul(
                            transformations[brickToMap].vector)));
                    }
                    else
                    {
                        brick.rotate(groupTransformation.matrix);

                        brick.transform(groupTransformation.vector);
                        brick.transform(groupTransformation.matrix.Mul(partTrans.vector));

                        brick.transform(groupTransformation.matrix.Mul(partTrans.matrix.Mul(transformations[brickToMap].
                                                                                                matrix.
                                                                                                Mul(
                                                                                                    transformations[
                                                                                                        brickToMap].
                                                                                                        vector))));
                    }

                    // Commas are replaced by dots so decimal-comma cultures still produce valid
                    // LDraw numbers; the line then joins sb under the current submodel header.
                    okParts++;
                    sb.AppendLine(brick.ToString(digits).Replace(',', '.'));
                }
                catch (FormatException)
                {
                    defParts++;
                    log.Error(
                        "There is something wrong with the part: " + brickToMap + ". No mapping.");
                    sb.AppendLine("0 Missing Part (part " + brickToMap + " can't be parsed)");
                }
            }
            else
            {
                // Without a transformation entry the part cannot be placed, so it is counted as
                // unknown and written as a comment.
                unkParts++;
                log.Warn(
                    "The Part " + brickToMap + " is not defined in the mapping files! No mapping.");
                sb.AppendLine("0 Missing Part (mapping for part " + brickToMap + " unknown)");
            }
        }

        /// <summary>
        /// Parses an attribute value with the invariant culture, so a dot is always the decimal
        /// separator. Empty text becomes 0, and a leading "." after an optional sign gets a zero in
        /// front: ".5" becomes "0.5", "-.5" becomes "-0.5" and "+.5" becomes "0.5". Text that still
        /// does not parse throws FormatException, which only ParsePartNode catches.
        /// </summary>
        private static double ToDouble(object value)
        {
            string str = value.ToString();

            if (str == "")
            {
                str = "0";
            }
            else if (str.StartsWith("."))
            {
                str = "0" + str;
            }
            else if (str.StartsWith("-."))
            {
                str = "-0" + str.Substring(1);
            }
            else if (str.StartsWith("+."))
            {
                str = "0" + str.Substring(1);
            }

            double result;
            if (Double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                return result;
            throw new FormatException("Can not parse " + str + " to number!");
        }

        /// <summary>
        /// Command-line entry point. It configures log4net from the application configuration,
        /// fills the settings, picks a default output name and runs DoConvert. An IOException, such
        /// as a missing input or a wrong extension, or any other exception is logged, and the
        /// program waits for Enter.
        /// </summary>
        private static void Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();

            Ldd2Ldraw ldd2Ldraw = new Ldd2Ldraw();
            // A single argument is taken as the input file, so "ldd2ldraw model.lxf" works without
            // -i, but then no other option can be given.
            if (args.Length == 1)
            {
                inputFile = args[0];
            }
            else
            {
                // Options that take a value read the next argument with ++count. A missing value
                // throws IndexOutOfRangeException and a bad -d number throws FormatException, and
                // both are caught to show the help. Unrecognised arguments are ignored.
                for (int count = 0; count < args.Length; count++)
                {
                    try
                    {
                        switch (args[count])
                        {
                            case "-ld4d":
                                // LD4D output needs the MPD layout, because its parts refer to
                                // submodels inside the output file.
                                ldd2Ldraw.CreateLD4D = true;
                                ldd2Ldraw.CreateMpd = true;
                                break;
                            case "-mpd":
                                ldd2Ldraw.CreateMpd = true;
                                break;
                            case "-a":
                                ldd2Ldraw.DrawAxis = true;
                                break;
                            case "-i":
                                ldd2Ldraw.InputFile = args[++count];
                                break;
                            case "-o":
                                ldd2Ldraw.OutputFile = args[++count];
                                break;
                            case "-d":
                                ldd2Ldraw.Digits = int.Parse(args[++count]);
                                break;
                            case "-m":
                                ldd2Ldraw.MappingFile = args[++count];
                                break;
                            case "-h":
                                ConsoleHelp();
                                return;
                        }
                    }
                    catch (Exception)
                    {
                        ConsoleHelp();
                        return;
                    }
                }
            }

            try
            {
                // Without an input file only the help text is shown.
                if (ldd2Ldraw.InputFile == null)
                {
                    ConsoleHelp();
                    return;
                }

                // For the input models/car.v2.lxf, -mpd gives models/car.mpd, and without it the
                // result is models/car.ldr.
                if (ldd2Ldraw.OutputFile == null)
                {
                    // The default output name is the input file name's text before its first dot plus
                    // ".mpd" or ".ldr", depending on the multi-model mode, in the input's folder.
                    ldd2Ldraw.OutputFile = Path.Combine(Path.GetDirectoryName(ldd2Ldraw.InputFile), Path.GetFileName(ldd2Ldraw.InputFile).Split('.')[0]) + (createMpd ? ".mpd" : ".ldr");
                }

                ldd2Ldraw.DoConvert();

            }
            catch (IOException e)
            {
                log.Error(e.Message);
                log.Error("Press <ENTER>");
                Console.ReadLine();
            }
            catch (Exception e)
            {
                log.Fatal(
                    "A global exception occured. Please write actor bug report (log.txt, inputFile, mappingFile).");
                log.Fatal(e.Message + "\n" + e.StackTrace);
                log.Error("Press <ENTER>");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Prints the usage text for the -i, -o, -d and -m options.
        /// </summary>
        private static void ConsoleHelp()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine();
            Console.WriteLine("ldd2ldraw -i inputFile [-o outputFile] [-d digits] [-m mappingFile]");
            Console.WriteLine();
            Console.WriteLine("-i : The input LDD file. E.g. 'model.lxfml'.");
            Console.WriteLine("-o : The output LDraw file. E.g. 'model.ldr'. Default is 'output.ldr'");
            Console.WriteLine("-d : Number of digits for calculated output values.");
            Console.WriteLine("-m : The xml file that contains the mapping informations. Default is 'ldraw.xml'");
        }
    }
}
