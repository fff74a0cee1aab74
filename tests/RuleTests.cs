using System;
using System.Collections.Generic;
using System.Linq;
using ldd2ldraw;
using Xunit;

namespace Tests
{
    /// <summary>The rules the LD4D joint walk rests on.</summary>
    public class RuleTests
    {
        [Fact]
        public void GraphRefusesTheReverseEdgeAndTurnsEdgesIntoTheNode()
        {
            Group a = new Group(0, 0, 0, 0, 1, 0, 0, "0");
            Group b = new Group(0, 0, 0, 0, 1, 0, 0, "1");
            GroupRef refA = new GroupRef { Group = "0" };
            GroupRef refB = new GroupRef { Group = "1" };
            Graph<Group, Joint> graph = new Graph<Group, Joint>();
            graph.AddEdge(a, b, new Joint(refA, refB, "hinge"));

            Assert.Throws<ArgumentException>(() => graph.AddEdge(b, a, new Joint(refB, refA, "hinge")));

            Edge<Group, Joint> edge = graph.GetEdgesFrom(b).Single();
            Assert.Same(b, edge.From);
            Assert.Same(a, edge.To);
            Assert.Same(refB, edge.Value.From);
            // Reading the edge from b leaves the stored joint as it was, so a's side still starts at refA.
            Assert.Same(refA, graph.GetEdgesFrom(a).Single().Value.From);
            Assert.True(graph.RemoveEdge(b, a));
            Assert.Null(graph.GetFirstEdge());
        }

        [Fact]
        public void AlphanumCompComparesDigitRunsAsNumbers()
        {
            List<string> names = new List<string> { "SubModel10", "SubModel2", "SubModel1b", "SubModel1" };
            names.Sort(new AlphanumComp());

            Assert.Equal(new[] { "SubModel1", "SubModel1b", "SubModel2", "SubModel10" }, names);
        }

        [Fact]
        public void MatrixEulerAnglesIncludingTheGimbalLock()
        {
            Matrix turnZ = new Matrix(0, 0, 1, Math.PI / 6);
            Assert.Equal(-30, turnZ.GetAngleZ(), 2);
            Assert.Equal(0, turnZ.GetAngleX(), 2);

            // A quarter turn about Y leaves X and Z inseparable: X takes the whole rest, Z is 0. The
            // angles are those the general formula gives just short of the lock.
            Matrix gimbal = new Matrix(0, 1, 0, Math.PI / 2);
            gimbal.Mul(new Matrix(1, 0, 0, Math.PI / 6));
            Assert.Equal(90, gimbal.GetAngleY());
            Assert.Equal(-30, gimbal.GetAngleX(), 2);
            Assert.Equal(0, gimbal.GetAngleZ());
            Assert.Equal(-90, new Matrix(0, 1, 0, -Math.PI / 2).GetAngleY());
        }
    }
}
