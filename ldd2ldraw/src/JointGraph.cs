/*
 * Holds a graph of named transformation groups linked by typed joints, plus a comparer that orders
 * strings by their text and number runs. Groups count as equal when their names match, and they
 * sort by that comparer on the name. Graph keeps a list of distinct nodes and a separate list of
 * undirected edges. GetEdgesFrom shows every edge touching a node as leaving it, using ISwapAble
 * to flip the edge value so a Joint can be read from that end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace ldd2ldraw
{
    /// <summary>
    /// A typed link between two groups. Swap gives a reversed copy, so that it can be read from
    /// either end.
    /// </summary>
    public class Joint : ISwapAble<Joint>
    {
        public GroupRef From { get; private set; }
        public GroupRef To { get; private set; }
        public string Type { get; private set; }
        public Joint(GroupRef from, GroupRef to, string type)
        {
            this.From = from;
            this.To = to;
            this.Type = type;
        }

        /// <summary>
        /// Returns a new joint with From and To exchanged. This joint is left as it is.
        /// </summary>
        public Joint Swap()
        {
            return new Joint(this.To, this.From, this.Type);
        }
    }

    [SuppressMessage("ReSharper", "SpecifyACultureInStringConversionExplicitly")]
    public class Group : Transformation, IEquatable<Group>, IComparable<Group>
    {
        public double tx { get; private set; }
        public double ty { get; private set; }
        public double tz { get; private set; }
        public double ax { get; private set; }
        public double ay { get; private set; }
        public double az { get; private set; }
        public double angle { get; private set; }

        public string Name { get; set; }

        public bool Visited { get; set; }

        public Group(double tx, double ty, double tz,
                              double ax, double ay, double az, double angle, string name)
            : base(tx, ty, tz, ax, ay, az, angle)
        {
            this.tx = tx;
            this.ty = ty;
            this.tz = tz;
            this.ax = ax;
            this.ay = ay;
            this.az = az;
            this.angle = angle;
            this.Name = name;
            this.Visited = false;
        }

        /// <summary>
        /// Only Name is compared, so two groups with different transforms but the same name are
        /// equal. Graph.AddNode and GetNode depend on this.
        /// </summary>
        public bool Equals(Group other)
        {
            return other.Name == this.Name;
        }

        /// <summary>
        /// Names are ordered by their text and number runs, so "g2" sorts before "g10".
        /// </summary>
        public int CompareTo(Group other)
        {
            return new AlphanumComp().Compare(this.Name, other.Name);
        }
    }

    public interface ISwapAble<T>
    {
        // a copy of the object with its direction swapped
        T Swap();
    }

    public class Graph<T, U> where T : IEquatable<T>
                             where U : ISwapAble<U>
    {
        /// <summary>
        /// Nodes and edges are kept apart: AddEdge does not add its endpoints to this list.
        /// </summary>
        private List<T> nodes = new List<T>();
        private List<Edge<T, U>> edges = new List<Edge<T, U>>();

        public void AddEdge(T from, T to, U value)
        {
            // Direction is ignored, so with A→B stored, AddEdge(B, A) also throws.
            if (this.ContainsEdge(from, to))
                throw new ArgumentException("The edge is already in the graph!");

            edges.Add(new Edge<T, U>(from, to, value));
        }

        private bool ContainsEdge(T from, T to)
        {
            foreach (Edge<T, U> e in this.edges)
            {
                // An edge matches when both of its endpoints lie in {from, to} and are different.
                // As a result, a stored self-loop never counts, and AddEdge(A, A) is never
                // rejected.
                if (e.From.Equals(from) || e.From.Equals(to))
                    if (e.To.Equals(from) || e.To.Equals(to))
                        if (!e.From.Equals(e.To)) 
                            return true;
            }
            return false;
        }

        /// <summary>
        /// Edges that end at the node come back reversed, so the node is always From. Their value
        /// is a swapped copy of the stored value.
        /// </summary>
        public IEnumerable<Edge<T, U>> GetEdgesFrom(T from)
        {
            // Each call builds a new list, so callers can change it without affecting the stored
            // edges.
            List<Edge<T, U>> edgesFrom = new List<Edge<T, U>>();

            foreach (Edge<T, U> edge in edges)
            {
                if (edge.From.Equals(from))
                {
                    edgesFrom.Add(edge);
                }
                else if (edge.To.Equals(from))
                {
                    // Swap returns a copy, so the stored edge keeps its direction.
                    edgesFrom.Add(new Edge<T,U>(edge.To, edge.From, edge.Value.Swap()));
                }
            }
            return edgesFrom;
        }

        public Edge<T, U> GetFirstEdge()
        {
            // An empty graph gives null rather than throwing.
            if (edges.Count == 0) return null;

            return edges[0];
        }

        /// <summary>
        /// Removes the first edge between the two nodes, in either direction.
        /// </summary>
        public bool RemoveEdge(T from, T to)
        {
            foreach (var d in this.edges)
            {
                if (d.From.Equals(from) && d.To.Equals(to))
                {
                    // Returning straight after Remove keeps the foreach from moving on over a list
                    // that has changed, which would throw.
                    this.edges.Remove(d);
                    return true;
                }
                else if (d.From.Equals(to) && d.To.Equals(from))
                {
                    this.edges.Remove(d);
                    return true;
                }
            }
            return false;
        }

        public void AddNode(T node)
        {
            // List.Contains uses IEquatable Equals, so for Group a second node with the same name
            // is ignored.
            if (this.nodes.Contains(node)) return;

            this.nodes.Add(node);
        }

        /// <summary>
        /// Returns the stored instance that equals the probe, for example a Group found by name
        /// only, or default(T) (null for classes) when there is none.
        /// </summary>
        public T GetNode(T other)
        {
            foreach (T node in this.nodes)
            {
                if (node.Equals(other))
                    return node;
            }

            return default(T);
        }
    }

    public class Edge<T, U> where T : IEquatable<T>
    {
        public T From { get; private set; }
        public T To { get; private set; }
        public U Value { get; private set; }

        /// <summary>
        /// Only the endpoints in their stored direction are compared, and Value is ignored. So A→B
        /// does not equal B→A here, even though ContainsEdge treats them as the same. An object of
        /// another type makes the cast throw.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null)
                return false;

            Edge<T,U> p = (Edge<T,U>)obj;

            return p.From.Equals(From) && p.To.Equals(To);
        }

        public Edge(T from, T to, U value)
        {
            this.From = from;
            this.To = to;
            this.Value = value;
        }
    }

    /// <summary>
    /// Splits both strings into runs that are all digits or all non-digits and compares the runs in
    /// pairs. When both runs are numeric they are compared by integer value; otherwise they are
    /// compared as strings. For "a10" against "a9", the runs "a" and "a" tie, then 10 &gt; 9 gives
    /// a positive result.
    /// </summary>
    public class AlphanumComp : IComparer<string>
    {
        public int Compare(string s1, string s2)
        {
            int l1 = s1.Length;
            int l2 = s2.Length;

            int i1 = 0;
            int i2 = 0;
            while (i1 < l1 && i2 < l2)
            {
                // store the chars we're currently comparing (digit or not)
                char c1 = s1[i1];
                char c2 = s2[i2];

                // store the chars while they're digits (or not) to
                // build a string of digits and compare
                char[] space1 = new char[l1];
                int loc1 = 0;
                char[] space2 = new char[l2];
                int loc2 = 0;
                // Collects one run: characters are added while their digit-ness matches the run's
                // first character, or until the string ends.
                do
                {
                    space1[loc1++] = c1;
                    i1++;

                    if (i1 < l1)
                        c1 = s1[i1];
                    else
                        break;
                } while (Char.IsDigit(c1) == Char.IsDigit(space1[0]));

                do
                {
                    space2[loc2++] = c2;
                    i2++;

                    if (i2 < l2)
                        c2 = s2[i2];
                    else
                        break;
                } while (Char.IsDigit(c2) == Char.IsDigit(space2[0]));

                // use the digit as the level of comparison, in case we have
                // numbers/text or text/numbers
                string str1 = new string(space1);
                string str2 = new string(space2);

                int result;
                // A digit run against a letter run is compared as strings. A numeric run too large
                // for int makes int.Parse throw OverflowException.
                if (Char.IsDigit(space1[0]) && Char.IsDigit(space2[0]))
                {
                    int thisNumericChunk = int.Parse(str1);
                    int thatNumericChunk = int.Parse(str2);
                    result = thisNumericChunk.CompareTo(thatNumericChunk);
                }
                else
                {
                    result = str1.CompareTo(str2);
                }

                if (result != 0)
                {
                    return result;
                }
            }
            // Reached when every compared run tied, so the shorter string comes first. For
            // example, "a1" against "a01" ties on "a" and on 1 against 01, then gives 2 − 3 = −1.
            return l1 - l2;
        }
    }
}
