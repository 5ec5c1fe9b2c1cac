/*
 * Builds a Unity mesh of a frequency-2 Goldberg polyhedron (12 pentagons, 30 hexagons) with an
 * outer radius of 1. An icosahedron is subdivided into a geodesic sphere. Each geodesic triangle
 * yields one dual vertex, and the dual vertices around each geodesic vertex are ordered into an
 * outward-wound polygon. Each polygon is fan-triangulated from its centroid into unshared
 * vertices, with a radial direction in UV channel 1 and an edge-distance value in UV channel 2.
 * The topology, the geometry and the finished mesh are checked against fixed expected counts, and
 * any mismatch throws InvalidOperationException.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GameModeRounds
{
    internal static class GoldbergMeshBuilder
    {
        /// <summary>
        /// Splits each icosahedron edge in two, so each of the 20 faces becomes 4 triangles (80 in
        /// all) and the sphere has 12 + 30 = 42 vertices. The 3x3 grid in BuildGeodesic and every
        /// Expected constant assume this value, so they must change together with it.
        /// </summary>
        private const int Frequency = 2;
        /// <summary>
        /// One dual vertex per geodesic triangle: 20 faces times 4 is 80.
        /// </summary>
        private const int ExpectedDualVertices = 80;
        /// <summary>
        /// One polygon per geodesic vertex: 12 corners become pentagons and 30 edge midpoints
        /// become hexagons.
        /// </summary>
        private const int ExpectedFaces = 42;
        /// <summary>
        /// 12*5 + 30*6 = 240 edge uses, each shared by two polygons, gives 120; Euler check 80 -
        /// 120 + 42 = 2.
        /// </summary>
        private const int ExpectedEdges = 120;
        /// <summary>
        /// One fan triangle per polygon edge, so 240, and 720 vertices since none are shared.
        /// </summary>
        private const int ExpectedSurfaceTriangles = 240;

        /// <summary>
        /// Returns a new Mesh on each call, or throws InvalidOperationException if any validation
        /// step fails.
        /// </summary>
        internal static Mesh Build()
        {
            (List<Vector3> primal, List<int[]> triangles) = BuildGeodesic();
            // Dual vertex i belongs to geodesic triangle i, so polygon entries are indices into
            // both triangles and dual.
            Vector3[] dual = triangles.Select(triangle => DualVertex(
                primal[triangle[0]], primal[triangle[1]], primal[triangle[2]])).ToArray();
            List<int[]> faces = BuildDualFaces(primal, triangles, dual);
            // Normalizing after the faces are built is safe because a uniform scale changes
            // neither angular order nor winding sign. It must come before ValidateTopology, which
            // requires a radius of 1.
            NormalizeOuterRadius(dual);
            ValidateTopology(faces, dual);

            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> radial = new List<Vector3>();
            List<Vector2> edgeDistance = new List<Vector2>();
            List<int> surfaceTriangles = new List<int>();
            // The four lists grow in lockstep, one entry per vertex, and surfaceTriangles indexes
            // into them.
            AddSurfaceGeometry(faces, dual, vertices, radial, edgeDistance, surfaceTriangles);
            Mesh result = CreateMesh(vertices, radial, edgeDistance, surfaceTriangles);
            // Checks the mesh that Unity produced, including its recalculated normals, against the
            // lists it was built from.
            ValidateMesh(result, vertices, radial, edgeDistance);
            return result;
        }

        /// <summary>
        /// Returns one polygon per primal vertex, in primal order, as dual vertex indices.
        /// </summary>
        private static List<int[]> BuildDualFaces(
            IReadOnlyList<Vector3> primal,
            IReadOnlyList<int[]> triangles,
            IReadOnlyList<Vector3> dual)
        {
            List<int[]> faces = new List<int[]>(primal.Count);
            for (int vertex = 0; vertex < primal.Count; vertex++)
            {
                // Linear scan over all 80 triangles per vertex; it yields 5 triangles at
                // icosahedron corners and 6 elsewhere.
                int[] adjacent = triangles
                    .Select((triangle, index) => new { triangle, index })
                    .Where(pair => pair.triangle.Contains(vertex))
                    .Select(pair => pair.index)
                    .ToArray();
                int[] order = OrderAround(primal[vertex], adjacent, dual);
                // Sorting by angle fixes a cyclic order but not its direction, so the first three
                // entries decide whether to flip it.
                if (!PointsOutward(order, dual))
                    System.Array.Reverse(order);
                faces.Add(order);
            }
            return faces;
        }

        /// <summary>
        /// Projects each dual vertex onto a tangent frame at the unit primal vertex and sorts by
        /// atan2 angle in (-pi, pi].
        /// </summary>
        private static int[] OrderAround(
            Vector3 normal, IEnumerable<int> adjacent, IReadOnlyList<Vector3> dual)
        {
            // Falls back to Vector3.right near the poles, where crossing with up would give a
            // near-zero tangent.
            Vector3 tangent = Vector3.Cross(
                normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 bitangent = Vector3.Cross(normal, tangent);
            return adjacent.OrderBy(index => Mathf.Atan2(
                Vector3.Dot(dual[index] - normal, bitangent),
                Vector3.Dot(dual[index] - normal, tangent))).ToArray();
        }

        /// <summary>
        /// Scales every point by the same factor so that the farthest one lies at distance 1 and
        /// the rest lie inside.
        /// </summary>
        private static void NormalizeOuterRadius(IList<Vector3> dual)
        {
            float radius = dual.Max(point => point.magnitude);
            for (int i = 0; i < dual.Count; i++)
                dual[i] /= radius;
        }

        /// <summary>
        /// Appends three fresh vertices per triangle, so neighbouring triangles never share indices
        /// or channel values.
        /// </summary>
        private static void AddSurfaceGeometry(
            IEnumerable<int[]> faces,
            IReadOnlyList<Vector3> dual,
            ICollection<Vector3> vertices,
            ICollection<Vector3> radial,
            ICollection<Vector2> edgeDistance,
            ICollection<int> triangles)
        {
            foreach (int[] face in faces)
            {
                // The average of the polygon corners, which lies inside the unit sphere because
                // every corner has magnitude at most 1.
                Vector3 centroid = face.Select(index => dual[index]).Aggregate((left, right) => left + right) / face.Length;
                for (int i = 0; i < face.Length; i++)
                {
                    Vector3 second = dual[face[i]];
                    Vector3 third = dual[face[(i + 1) % face.Length]];
                    // Index of the first of the three vertices about to be added; the triangle
                    // uses start, start+1 and start+2.
                    int start = vertices.Count;
                    vertices.Add(centroid);
                    vertices.Add(second);
                    vertices.Add(third);
                    // The radial channel is the unit direction of each position, so equal
                    // positions always get equal directions.
                    radial.Add(centroid.normalized);
                    radial.Add(second.normalized);
                    radial.Add(third.normalized);
                    // The centroid gets (1,0) and the rim corners get zero, so the interpolated x
                    // runs from 0 on the polygon edge to 1 at its centre.
                    edgeDistance.Add(Vector2.right);
                    edgeDistance.Add(Vector2.zero);
                    edgeDistance.Add(Vector2.zero);
                    triangles.Add(start);
                    triangles.Add(start + 1);
                    triangles.Add(start + 2);
                }
            }
        }

        /// <summary>
        /// Channel 1 holds the radial directions and channel 2 the edge distances, both one per
        /// vertex.
        /// </summary>
        private static Mesh CreateMesh(List<Vector3> vertices, List<Vector3> radial,
            List<Vector2> edgeDistance, List<int> triangles)
        {
            Mesh mesh = new Mesh { name = "GameModeRounds Goldberg F2" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(1, radial);
            mesh.SetUVs(2, edgeDistance);
            mesh.subMeshCount = 1;
            mesh.SetTriangles(triangles, 0);
            // Normals come from the triangle winding that AddSurfaceGeometry produced, and
            // ValidateNormals later checks them.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Subdivides each icosahedron face on a barycentric grid and projects the points onto the
        /// unit sphere, merging the points that faces share.
        /// </summary>
        private static (List<Vector3> vertices, List<int[]> triangles) BuildGeodesic()
        {
            // The golden ratio; (+-1, +-ratio, 0) and its cyclic permutations are the 12
            // icosahedron corners.
            float ratio = (1f + Mathf.Sqrt(5f)) * 0.5f;
            Vector3[] seed =
            {
                new Vector3(-1, ratio, 0), new Vector3(1, ratio, 0), new Vector3(-1, -ratio, 0),
                new Vector3(1, -ratio, 0), new Vector3(0, -1, ratio), new Vector3(0, 1, ratio),
                new Vector3(0, -1, -ratio), new Vector3(0, 1, -ratio), new Vector3(ratio, 0, -1),
                new Vector3(ratio, 0, 1), new Vector3(-ratio, 0, -1), new Vector3(-ratio, 0, 1)
            };
            int[,] faces =
            {
                {0, 11, 5}, {0, 5, 1}, {0, 1, 7}, {0, 7, 10}, {0, 10, 11},
                {1, 5, 9}, {5, 11, 4}, {11, 10, 2}, {10, 7, 6}, {7, 1, 8},
                {3, 9, 4}, {3, 4, 2}, {3, 2, 6}, {3, 6, 8}, {3, 8, 9},
                {4, 9, 5}, {2, 4, 11}, {6, 2, 10}, {8, 6, 7}, {9, 8, 1}
            };
            var vertices = new List<Vector3>();
            // Maps rounded positions to vertex indices so that a midpoint reached from two faces
            // becomes a single vertex.
            var ids = new Dictionary<Vector3, int>();
            var triangles = new List<int[]>();
            for (int f = 0; f < faces.GetLength(0); f++)
            {
                Vector3 a = seed[faces[f, 0]];
                Vector3 b = seed[faces[f, 1]];
                Vector3 c = seed[faces[f, 2]];
                int[,] grid = new int[3, 3];
                // Grid point weights: row 0, col 0 gives a; row 2 gives b; col 2 gives c; row 1,
                // col 0 gives (a + b) / 2, the midpoint of edge ab.
                for (int row = 0; row <= Frequency; row++)
                    for (int col = 0; col <= Frequency - row; col++)
                        grid[row, col] = Shared((a * (Frequency - row - col) + b * row + c * col) / Frequency);
                // For Frequency 2 this emits three upward triangles plus one inverted one at row
                // 0, col 0, four per face.
                for (int row = 0; row < Frequency; row++)
                    for (int col = 0; col < Frequency - row; col++)
                    {
                        triangles.Add(new[] { grid[row, col], grid[row + 1, col], grid[row, col + 1] });
                        if (col < Frequency - row - 1)
                            triangles.Add(new[] { grid[row + 1, col], grid[row + 1, col + 1], grid[row, col + 1] });
                    }
            }
            return (vertices, triangles);

            // Normalizes the point onto the unit sphere and returns an existing index when its
            // rounded position is already known.
            int Shared(Vector3 point)
            {
                point.Normalize();
                // Rounds to five decimals because the same midpoint computed from two faces with
                // the operands swapped can differ in the last float bits.
                Vector3 key = new Vector3(
                    Mathf.Round(point.x * 100000f) / 100000f,
                    Mathf.Round(point.y * 100000f) / 100000f,
                    Mathf.Round(point.z * 100000f) / 100000f);
                if (ids.TryGetValue(key, out int index)) return index;
                ids[key] = vertices.Count;
                vertices.Add(point);
                return vertices.Count - 1;
            }
        }

        /// <summary>
        /// Returns n / d, where n is the outward unit normal of the triangle's plane and d is that
        /// plane's distance from the origin. For corners on the unit sphere the result p satisfies
        /// p·a = p·b = p·c = 1, so it is the point where the tangent planes at the three corners
        /// meet.
        /// </summary>
        private static Vector3 DualVertex(Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
            // Flips n toward the triangle's side so that d is positive and the point lies outside,
            // at distance 1/d.
            if (Vector3.Dot(normal, a + b + c) < 0f)
                normal = -normal;
            return normal / Vector3.Dot(normal, a);
        }

        /// <summary>
        /// Gives an undirected edge key so that (3,7) and (7,3) count as the same edge.
        /// </summary>
        private static (int, int) Sorted(int a, int b) =>
            a < b ? (a, b) : (b, a);

        private static void ValidateTopology(IReadOnlyCollection<int[]> faces, IReadOnlyList<Vector3> dual)
        {
            ValidateFaceCounts(faces, dual.Count);
            ValidateTopologyEdges(faces);
            ValidateDualGeometry(faces, dual);
        }

        /// <summary>
        /// Fails when the counts are not 42 faces and 80 dual vertices, or when the mix is not 12
        /// pentagons and 30 hexagons.
        /// </summary>
        private static void ValidateFaceCounts(IEnumerable<int[]> faces, int dualVertexCount)
        {
            int[] lengths = faces.Select(face => face.Length).ToArray();
            if (lengths.Length != ExpectedFaces || dualVertexCount != ExpectedDualVertices)
                throw new System.InvalidOperationException("GameMode: Rounds Goldberg mesh has an unexpected size.");
            if (lengths.Count(length => length == 5) != 12 || lengths.Count(length => length == 6) != 30)
                throw new System.InvalidOperationException(
                    "GameMode: Rounds Goldberg mesh must contain 12 pentagons and 30 hexagons.");
        }

        /// <summary>
        /// Every polygon edge is grouped by its sorted key; a closed surface needs exactly 120
        /// keys, each used by exactly two polygons.
        /// </summary>
        private static void ValidateTopologyEdges(IEnumerable<int[]> faces)
        {
            var edges = faces.SelectMany(face => face.Select((vertex, index) =>
                Sorted(vertex, face[(index + 1) % face.Length]))).GroupBy(edge => edge).ToArray();
            if (edges.Length != ExpectedEdges || edges.Any(edge => edge.Count() != 2))
                throw new System.InvalidOperationException(
                    "GameMode: Rounds Goldberg mesh has a duplicate or open edge.");
        }

        private static void ValidateDualGeometry(IEnumerable<int[]> faces, IReadOnlyList<Vector3> dual)
        {
            if (dual.Any(point => !IsFinite(point)))
                throw new System.InvalidOperationException("GameMode: Rounds Goldberg mesh contains a non-finite position.");
            float outerRadius = dual.Max(point => point.magnitude);
            // Requires the largest magnitude to be within 0.001 of 1 and no point to go beyond
            // 1.001.
            if (Mathf.Abs(outerRadius - 1f) > 0.001f || dual.Any(point => point.magnitude > 1.001f))
                throw new System.InvalidOperationException("GameMode: Rounds Goldberg mesh is not normalized.");
            if (faces.Any(face => !PointsOutward(face, dual)))
                throw new System.InvalidOperationException("GameMode: Rounds Goldberg mesh has inward face winding.");
        }

        /// <summary>
        /// Tests only the first three corners: the sign of their cross product dotted with their
        /// sum, which is three times their centroid.
        /// </summary>
        private static bool PointsOutward(IReadOnlyList<int> face, IReadOnlyList<Vector3> vertices)
        {
            Vector3 centroid = vertices[face[0]] + vertices[face[1]] + vertices[face[2]];
            Vector3 normal = Vector3.Cross(
                vertices[face[1]] - vertices[face[0]],
                vertices[face[2]] - vertices[face[0]]);
            return Vector3.Dot(normal, centroid) > 0f;
        }

        private static void ValidateMesh(Mesh mesh, IReadOnlyList<Vector3> vertices,
            IReadOnlyList<Vector3> radial, IReadOnlyList<Vector2> edgeDistance)
        {
            ValidateVertexChannels(vertices, radial, edgeDistance);
            ValidateNormals(mesh.normals, vertices.Count);
            ValidateTriangles(mesh);
        }

        /// <summary>
        /// Checks the per-vertex lists before they are trusted as mesh channels.
        /// </summary>
        private static void ValidateVertexChannels(
            IReadOnlyList<Vector3> vertices,
            IReadOnlyList<Vector3> radial,
            IReadOnlyList<Vector2> edgeDistance)
        {
            if (vertices.Count != radial.Count || vertices.Count != edgeDistance.Count)
                throw new System.InvalidOperationException(
                    "GameMode: Rounds aura vertex channels have different lengths.");

            if (vertices.Any(point => !IsFinite(point) || point.magnitude > 1.001f))
                throw new System.InvalidOperationException("GameMode: Rounds aura contains an invalid vertex.");

            if (radial.Any(direction => !IsFinite(direction) || Mathf.Abs(direction.magnitude - 1f) > 0.001f))
                throw new System.InvalidOperationException(
                    "GameMode: Rounds aura contains an invalid deformation direction.");

            // Because every triangle gets its own vertices, the same position appears several
            // times, and each copy must carry the same direction.
            if (!HasConsistentDeformationDirections(vertices, radial))
                throw new System.InvalidOperationException(
                    "GameMode: Rounds aura duplicates disagree on deformation direction.");

            if (edgeDistance.Count % 3 != 0)
                throw new System.InvalidOperationException(
                    "GameMode: Rounds aura has an incomplete procedural edge channel.");
            for (int i = 0; i < edgeDistance.Count; i += 3)
            {
                // Each consecutive triple is one fan triangle: centroid first with (1,0), then two
                // rim corners with zero.
                if (edgeDistance[i] != Vector2.right ||
                    edgeDistance[i + 1] != Vector2.zero ||
                    edgeDistance[i + 2] != Vector2.zero)
                    throw new System.InvalidOperationException(
                        "GameMode: Rounds aura has an invalid procedural edge channel.");
            }
        }

        private static void ValidateNormals(IReadOnlyCollection<Vector3> normals, int vertexCount)
        {
            if (normals.Count != vertexCount)
                throw new System.InvalidOperationException("GameMode: Rounds aura has an incomplete normal channel.");
            // Rejects non-finite normals and normals whose squared length is below 0.99, as a
            // degenerate triangle would produce.
            if (normals.Any(normal => !IsFinite(normal) || normal.sqrMagnitude < 0.99f))
                throw new System.InvalidOperationException("GameMode: Rounds aura contains an invalid normal.");
        }

        private static void ValidateTriangles(Mesh mesh)
        {
            // 240 triangles is 720 indices in the single submesh.
            if (mesh.subMeshCount != 1 || mesh.GetTriangles(0).Length != ExpectedSurfaceTriangles * 3)
                throw new System.InvalidOperationException(
                    "GameMode: Rounds aura must contain one procedural-edge surface.");
        }

        private static bool HasConsistentDeformationDirections(
            IReadOnlyList<Vector3> vertices,
            IReadOnlyList<Vector3> radial)
        {
            Dictionary<Vector3, Vector3> directionsByVertex = new Dictionary<Vector3, Vector3>();
            for (int i = 0; i < vertices.Count; i++)
            {
                // Keys compare positions exactly; the first copy seen sets the direction, and
                // later copies must match it within a squared distance of 1e-6.
                if (directionsByVertex.TryGetValue(vertices[i], out Vector3 direction))
                {
                    if ((direction - radial[i]).sqrMagnitude > 0.000001f)
                        return false;
                }
                directionsByVertex[vertices[i]] = radial[i];
            }
            return true;
        }

        private static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                   !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                   !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }
    }
}
