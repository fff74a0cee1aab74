/*
 * Merges several LDraw mapping XML files, named on the command line, into one file called
 * new_ldraw.xml. The constructor reads each file's root children into sorted dictionaries and
 * keeps the first entry seen for each key; it logs duplicates that differ. Comment nodes collected
 * between elements are tied to the Transformation that follows them. After all input is read, it
 * writes Materials, then each Transformation with its comments and matching Brick, then
 * Decorations. Main only builds the Program, so all the work runs inside the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using log4net;

namespace MergeLdrawXml
{
    class Program
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(Program));
        /// <summary>
        /// Keyed by the lowercased ldraw attribute and ordered by AlphanumComp, so keys such as
        /// "99" sort before "100".
        /// </summary>
        private readonly SortedDictionary<string, XmlElement> materials = new SortedDictionary<string, XmlElement>(new AlphanumComp());
        /// <summary>
        /// Keyed by the ldraw name with ".dat" removed and lowercased, the same key form as
        /// transformations, so a Brick can be paired with its Transformation on output.
        /// </summary>
        private readonly SortedDictionary<string, XmlElement> bricks = new SortedDictionary<string, XmlElement>();
        /// <summary>
        /// Maps a transformation key to the non-element nodes that came before it in the input,
        /// plus any later conflicting Transformation elements with that key.
        /// </summary>
        private readonly SortedDictionary<string, List<XmlNode>> comments = new SortedDictionary<string, List<XmlNode>>();
        private readonly SortedDictionary<string, XmlElement> decorations = new SortedDictionary<string, XmlElement>();
        private readonly SortedDictionary<string, XmlElement> transformations = new SortedDictionary<string,XmlElement>(new AlphanumComp());
        /// <summary>
        /// Any transformation key listed here is skipped when the output is written.
        /// </summary>
        private readonly List<string> diffbricks = new List<string>();
        /// <summary>
        /// Non-element nodes gathered since the last reset; the next new Transformation takes over
        /// this list.
        /// </summary>
        private List<XmlNode> commentList = new List<XmlNode>();

        private Program(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            for (int i = 0; i < args.Length; i++ )
            {
                string file = args[i];
                log.Info("Read " + file + ".");
                XmlDocument doc = new XmlDocument();
                // A missing or unreadable file throws here and ends the whole run.
                FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
                doc.Load(fs);
                fs.Close();
                log.Info("Read mappings...");
                XmlElement root = doc.DocumentElement;
                foreach (XmlNode node in root.ChildNodes)
                {
                    if (node.GetType() == typeof(XmlElement))
                    {
                        XmlElement element = (XmlElement)node;
                        switch (element.Name)
                        {
                            case "Material":
                                // On a duplicate key the first Material is kept, and a warning is
                                // logged only if the lego attributes differ, compared
                                // case-insensitively.
                                if (!materials.ContainsKey(element.GetAttribute("ldraw").ToLower()))
                                {
                                    log.Info("new Material " + element.GetAttribute("ldraw").ToLower() + " in file " + file + ".");
                                    
                                    materials.Add(element.GetAttribute("ldraw").ToLower(), element);
                                } else
                                {
                                    if (materials[element.GetAttribute("ldraw").ToLower()].GetAttribute("lego").ToLower() != element.GetAttribute("lego").ToLower())
                                    {
                                        log.Warn("diff Material " + element.GetAttribute("ldraw").ToLower() + " in file " + file + ".");
                                    }
                                }
                                // Comments seen before a Material are dropped, so they do not
                                // attach to the next Transformation.
                                commentList = new List<XmlNode>();
                                break;
                            case "Brick":
                                // For example, "3001.dat" becomes "3001". The Brick branch does
                                // not reset commentList, so comments before a Brick carry on to
                                // the next Transformation.
                                string ldrawBrick = element.GetAttribute("ldraw").Replace(".dat", "").ToLower();
                                if (!bricks.ContainsKey(ldrawBrick))
                                {
                                    log.Info("new Brick " + element.GetAttribute("ldraw").ToLower() + " in file " + file + ".");
                                    
                                    bricks.Add(ldrawBrick, element);
                                } else
                                {
                                    XmlElement old = bricks[ldrawBrick];
                                    // The keys already match, so this differs only when the raw
                                    // ldraw values differ in the ".dat" part, for example
                                    // "3001.dat" against "3001".
                                    if (old.GetAttribute("ldraw").ToLower() != element.GetAttribute("ldraw").ToLower())
                                    {
                                        log.Error("diff Brick " + element.GetAttribute("lego").ToLower() + " in file " + file + ".");
                                        
                                    }

                                }
                                break;
                            case "Transformation":
                                string ldrawTransformation = element.GetAttribute("ldraw").Replace(".dat", "").ToLower();
                                if (!transformations.ContainsKey(ldrawTransformation))
                                {
                                    log.Info("new Transformation " + element.GetAttribute("ldraw").ToLower() + " in file " + file + ".");
                                    transformations.Add(ldrawTransformation, element);
                                    // The list object itself is stored, and the next line starts a
                                    // fresh one so that later nodes are not added to this key.
                                    comments.Add(ldrawTransformation, commentList);
                                    commentList = new List<XmlNode>();
                                }
                                else
                                {
                                    XmlElement old = transformations[ldrawTransformation];
                                    // The values are compared as parsed numbers, so "0.5" and ".5"
                                    // are equal, and a missing attribute counts as 0.
                                    if (ToDouble(old.GetAttribute("ax")) == ToDouble(element.GetAttribute("ax"))
                                        && ToDouble(old.GetAttribute("ay")) == ToDouble(element.GetAttribute("ay"))
                                         && ToDouble(old.GetAttribute("az")) == ToDouble(element.GetAttribute("az"))
                                         && ToDouble(old.GetAttribute("tx")) == ToDouble(element.GetAttribute("tx"))
                                         && ToDouble(old.GetAttribute("ty")) == ToDouble(element.GetAttribute("ty"))
                                         && ToDouble(old.GetAttribute("tz")) == ToDouble(element.GetAttribute("tz"))
                                        && ToDouble(old.GetAttribute("angle")) == ToDouble(element.GetAttribute("angle"))
                                        )
                                    {
                                        // An identical duplicate discards the comments gathered
                                        // before it.
                                        commentList = new List<XmlNode>();
                                    }
                                    else
                                    {
                                        log.Warn("diff Transformation " + ldrawTransformation + " in file " + file + ".");
                                        if (comments.ContainsKey(ldrawTransformation))
                                        {
                                            // The conflicting element is kept as a comment of the
                                            // first one. commentList is not reset here, so the
                                            // comments before this element go to the next new
                                            // Transformation.
                                            comments[ldrawTransformation].Add(element);
                                        }
                                    }
                                }
                                break;
                            case "Decoration":
                                // For example, lego "3001" with decorationID "2" gives "3001.2".
                                // The first Decoration for a key wins, and duplicates are ignored
                                // silently.
                                string decorationKey = element.GetAttribute("lego") + "." + element.GetAttribute("decorationID");
                                if (!decorations.ContainsKey(decorationKey))
                                {
                                    log.Info("new Decoration " + element.GetAttribute("lego").ToLower() + " in file " + file + ".");
                                    
                                    decorations.Add(decorationKey, element);
                                }
                                break;
                            default: log.Warn("Unparsed Node " + element.Name + " in " + file + "."); break;
                        }
                    }
                    else
                    {
                        // Every non-element child, such as an XML comment, is kept for the next
                        // Transformation.
                        commentList.Add(node);
                    }
                }
            }
            XmlDocument newLdraw = new XmlDocument();
            XmlElement ldrawMapping = newLdraw.CreateElement("LDrawMapping");
            ldrawMapping.SetAttribute("versionMajor", "1");
            ldrawMapping.SetAttribute("versionMinor", "6");
            ldrawMapping.SetAttribute("comment", "Merged File");
            newLdraw.AppendChild(ldrawMapping);
            // Materials are written first, in AlphanumComp order.
            foreach (XmlElement material in materials.Values)
            {
                XmlNode newNode = newLdraw.ImportNode(material, true);
                ldrawMapping.AppendChild(newNode);
            }
            ldrawMapping.AppendChild(newLdraw.CreateComment("Transformations"));
            // Each group is written in AlphanumComp key order as: its comments, then its Brick if
            // one exists, then the Transformation. A Brick whose key has no Transformation is not
            // written.
            foreach (KeyValuePair<string, XmlElement> transformation in transformations)
            {
                if (diffbricks.Contains(transformation.Key))
                {
                    continue;
                }
                XmlNode newNode = newLdraw.ImportNode(transformation.Value, true);
                if (comments.ContainsKey(transformation.Key))
                {
                    foreach ( XmlNode comment in comments[transformation.Key] )
                    {
                        XmlNode tmp;
                        // Conflicting Transformation elements are written as comment text holding
                        // their XML, so they do not act as real mappings.
                        if (comment.GetType() == typeof(XmlElement))
                        {
                            tmp = newLdraw.CreateComment(comment.OuterXml);
                        } else
                        {
                            tmp = newLdraw.ImportNode(comment, true);
                        }
                        ldrawMapping.AppendChild(tmp);
                    }
                }
                if (bricks.ContainsKey(transformation.Key))
                {
                    XmlNode brick = newLdraw.ImportNode(bricks[transformation.Key], true);
                    ldrawMapping.AppendChild(brick);
                }
                ldrawMapping.AppendChild(newNode);
            }
            // Decorations are written last, in the default string order of their keys.
            foreach (XmlElement decoration in decorations.Values)
            {
                XmlNode newNode = newLdraw.ImportNode(decoration, true);
                ldrawMapping.AppendChild(newNode);
            }
            // The file is created in the current working directory, and an existing file is
            // overwritten.
            FileStream newFs = new FileStream("new_ldraw.xml", FileMode.Create, FileAccess.Write);
            newLdraw.Save(newFs);
            newFs.Close();
      }

        static void Main(string[] args)
        {
            log.Info("Start");
            new Program(args);

            log.Info("Ende");
            // This waits for Enter before the process exits.
            Console.ReadLine();
        }

        /// <summary>
        /// Turns an attribute string into a double. It accepts an empty string as 0 and leading-dot
        /// forms: ".5" becomes "0.5", "-.5" becomes "-0.5", and "+.25" becomes "0.25".
        /// </summary>
        private static double ToDouble(object value)
        {
            var stringValue = value.ToString();
            if (stringValue == "") stringValue = "0";
            else if (stringValue.StartsWith(".")) stringValue = "0" + stringValue;
            else if (stringValue.StartsWith("-.")) stringValue = "-0" + stringValue.Substring(1);
            else if (stringValue.StartsWith("+.")) stringValue = "0" + stringValue.Substring(1);

            // Parsed with the invariant culture, so '.' is the decimal separator whatever the
            // current culture is.
            return Double.Parse(stringValue, CultureInfo.InvariantCulture);
        }
    }
}
