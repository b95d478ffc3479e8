/*
 * Finds shortest paths over an undirected graph built from rule pairs and uses them to join chosen
 * values. SetGraph must be called first. CalculateAllPairShortestPath then fills the vertices list
 * and returns a Maps with a Floyd–Warshall distance matrix and a next-hop table, both indexed by
 * positions in that list. MinimumSpanningTree and FindNearest read positions through the same
 * vertices field, so they need the Maps from the latest calculation on this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
namespace BLL.Process
{
    internal class GraphAnalysis<T>
    {

        /// <summary>
        /// Distinct vertices in first-seen order, Left values before Right values; a vertex's
        /// position here is its row and column in both Maps matrices.
        /// </summary>
        private List<T> vertices;
        private List<RuleItem<T>> graph;

        public void SetGraph(List<RuleItem<T>> graph)
        {
            this.graph = graph;
        }

        Object sync = new object();
        /// <summary>
        /// Edges are undirected, so a rule A→B fills both [A,B] and [B,A]. An edge weighs 1 when
        /// either end is in recalcBaseOnFormId and 10 otherwise, so paths through those vertices
        /// are preferred.
        /// </summary>
        public Maps CalculateAllPairShortestPath(List<T> recalcBaseOnFormId, List<List<T>> ExceptRelation = null)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            List<string> log = new List<string>();
            if (ExceptRelation == null)
                ExceptRelation = new List<List<T>>();
            vertices = graph.Select(m => m.Left).ToList();
            vertices.AddRange(graph.Select(m => m.Right).ToList());
            vertices = vertices.Distinct().ToList();
            log.Add(stopwatch.ElapsedMilliseconds + "");

            int[,] matrix = new int[vertices.Count, vertices.Count];
            int?[,] next = new int?[vertices.Count, vertices.Count];

            for (int i = 0; i < matrix.GetLength(0); i++)
            {
                for (int j = 0; j < matrix.GetLength(0); j++)
                {
                    if (i == j)
                    {
                        matrix[i, j] = 0;
                    }
                    else if (graph.Count(m => m.Left.Equals(vertices[i]) && m.Right.Equals(vertices[j]) ||
                    m.Right.Equals(vertices[i]) && m.Left.Equals(vertices[j])) > 0)
                    {
                        int val = recalcBaseOnFormId.Contains(vertices[i]) || recalcBaseOnFormId.Contains(vertices[j]) ? 1 : 10;
                        for (int k = 0; k < ExceptRelation.Count; k++)
                        {
                            var item = ExceptRelation[k];
                            if (item.Contains(vertices[i]) && item.Contains(vertices[j]))
                            {
                                // A pair listed together in one ExceptRelation set counts as
                                // having no edge, and next[i,j] stays unset.
                                val = int.MaxValue;
                                break;
                            }
                        }
                        matrix[i, j] = val;
                        if (val != int.MaxValue)
                            next[i, j] = j;
                    }
                    else
                    {
                        matrix[i, j] = int.MaxValue;
                    }
                }
            }
            log.Add(stopwatch.ElapsedMilliseconds + "");

            // Example: with rules A–B and B–C and recalcBaseOnFormId = [A], A–B weighs 1 and B–C
            // weighs 10, so this pass sets A–C to 11 with next[A,C] = B.
            for (int k = 0; k < matrix.GetLength(0); k++)
            {
                for (int i = 0; i < matrix.GetLength(0); i++)
                {
                    for (int j = 0; j < matrix.GetLength(0); j++)
                    {
                        // int.MaxValue means no path, and both halves are tested before adding
                        // them so the sum cannot overflow; next[i,j] copies next[i,k] to keep the
                        // first hop of the shorter route.
                        if (matrix[i, k] != int.MaxValue && matrix[k, j] != int.MaxValue &&
                        matrix[i, j] > matrix[i, k] + matrix[k, j])
                        {
                            matrix[i, j] = matrix[i, k] + matrix[k, j];
                            next[i, j] = next[i, k];
                        }
                    }
                }
            }
            log.Add(stopwatch.ElapsedMilliseconds + "");

            return new Maps
            {
                matrix = matrix,
                Next = next
            };
        }

        /// <summary>
        /// Returns the edges joining the given values; null or fewer than two values give an empty
        /// list. A value not in the graph maps to index -1 and is skipped in the scan.
        /// </summary>
        public List<Tuple<T, T>> MinimumSpanningTree(List<T> vertex, Maps map)
        {
            if (vertex == null)
                return new List<Tuple<T, T>>();
            if (vertex.Count <= 1)
                return new List<Tuple<T, T>>();

            var matrix = map.matrix;
            var next = map.Next;

            var newvetrex = vertex.Distinct().ToList();
            var indexes = newvetrex.Select(m => vertices.IndexOf(m)).ToList();

            List<Tuple<int, int>> result = new List<Tuple<int, int>>();
            List<int> visited = new List<int>() { indexes[0] };

            // Each round keeps the smallest distance among pairs that cross from visited to
            // unvisited, and <= lets a later pair win a tie. A pair of weight 1 is added at once,
            // so the visited set grows during the scan.
            for (int k = 1; k < newvetrex.Count; k++)
            {
                int temp = int.MaxValue;
                Tuple<int, int> minpath = new Tuple<int, int>(0, 0);
                for (int i = 0; i < newvetrex.Count; i++)
                {
                    for (int j = 0; j < i; j++)
                    {

                        var ix = indexes[i];
                        var jx = indexes[j];

                        if (ix != -1 && jx != -1)
                        {
                            if ((visited.Contains(ix) && !visited.Contains(jx)) || (visited.Contains(jx) && !visited.Contains(ix)))
                            {
                                if (matrix[ix, jx] <= temp)
                                {
                                    temp = matrix[ix, jx];
                                    minpath = new Tuple<int, int>(ix, jx);

                                    if (temp == 1)
                                    {
                                        int addvisit = minpath.Item1;
                                        if (visited.Contains(minpath.Item1))
                                            addvisit = minpath.Item2;

                                        result.Add(minpath);
                                        visited.Add(addvisit);
                                    }
                                }
                            }
                        }
                    }
                }

                // The best pair found in this round is added, even when the loop above
                // added pairs already.
                if (minpath.Item1 != minpath.Item2)
                {
                    int addvisitx = minpath.Item1;
                    if (visited.Contains(minpath.Item1))
                        addvisitx = minpath.Item2;
                    result.Add(minpath);
                    visited.Add(addvisitx);
                }
            }

            // Each chosen pair stands for a shortest path, so it is expanded into single edges
            // stored as (min,max) to drop repeats. An unreachable pair can still be chosen above,
            // but getPath gives it an empty list.
            List<Tuple<int, int>> fullpath = new List<Tuple<int, int>>();
            for (int i = 0; i < result.Count; i++)
            {
                List<int> path = getPath(next, result[i].Item1, result[i].Item2);
                for (int j = 1; j < path.Count; j++)
                {
                    var temp = new Tuple<int, int>(Math.Min(path[j - 1], path[j]), Math.Max(path[j - 1], path[j]));
                    if (!fullpath.Contains(temp))
                        fullpath.Add(temp);
                }
            }

            return fullpath.Select(m => new Tuple<T, T>(vertices[m.Item1], vertices[m.Item2])).ToList();
        }

        /// <summary>
        /// Follows next from i until it reaches j and includes both ends, e.g. [A,B,C] when
        /// next[A,C]=B and next[B,C]=C. It returns empty when no hop is recorded, including i == j,
        /// since the diagonal of next is never set.
        /// </summary>
        public List<int> getPath(int?[,] next, int i, int j)
        {
            List<int> path = new List<int>();
            if (next == null || next.Length == 0 || !next[i, j].HasValue)
                return new List<int>();
            else
                path.Add(i);

            while (i != j)
            {
                i = next[i, j].Value;
                path.Add(i);
            }

            return path;
        }

        /// <summary>
        /// Writes a tab-separated table with names on the header row and in the first column;
        /// columns are counted from dimension 0, so the matrix must be square.
        /// </summary>
        public static void printMatrix<T0>(T0[,] matrix, List<string> vertices)
        {
            Console.Write("\t");
            for (int i = 0; i < matrix.GetLength(0); i++)
            {
                Console.Write("\t" + vertices[i]);
            }
            Console.WriteLine();
            for (int i = 0; i < matrix.GetLength(0); i++)
            {
                Console.Write("\t" + vertices[i]);
                for (int j = 0; j < matrix.GetLength(0); j++)
                {
                    Console.Write("\t" + matrix[i, j]);
                }
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Returns the from value with the smallest distance to any to value; the first pair found
        /// wins a tie. If no pair is reachable or a list is empty, it returns vertices[0]. An
        /// unknown value gives index -1, and the matrix access throws.
        /// </summary>
        internal T FindNearest(List<T> from, List<T> to, Maps map)
        {
            int minvalue = int.MaxValue;

            var fromIndex = from.Select(m => vertices.IndexOf(m)).ToList();
            var toIndex = to.Select(m => vertices.IndexOf(m)).ToList();

            int finalindex = 0;
            foreach (var row in fromIndex)
            {
                foreach (var col in toIndex)
                {
                    try
                    {
                        if (minvalue > map.matrix[row, col])
                        {
                            minvalue = map.matrix[row, col];
                            finalindex = row;
                        }
                    }
                    catch (Exception)
                    {

                        throw;
                    }
                }
            }
            return vertices[finalindex];
        }

        /// <summary>
        /// Distances use int.MaxValue for no path; Next is null where no path exists.
        /// </summary>
        public class Maps
        {
            public int[,] matrix { get; set; }
            public int?[,] Next { get; set; }
        }

    }
}
