using UnityEngine;

namespace VelvoVo.ZenneLor.AR
{
  public sealed class FaceMeshExtension
  {
    static readonly int[] RingIndices =
      { 10, 338, 297, 332, 284, 251, 389, 356, 454, 323, 361, 288, 397, 365, 379,
        378, 400, 377, 152, 148, 176, 149, 150, 136, 172, 58, 132, 93, 234, 127,
        162, 21, 54, 103, 67, 109 };

    // The landmarks the silhouette fit reads: the upper ring plus the nose,
    // eyes and cheeks, so the mesh tracks the head's roll, pitch and yaw.
    static readonly int[] FitIndices = new int[37]
    {
        10, 338, 297, 332, 284, 251, 389, 356, 454, 234, 127, 162, 21, 54, 103,
        67, 109, 151, 9, 8, 168, 6, 197, 195, 5, 4, 1, 33, 133,
        362, 263, 116, 345, 123, 352, 50, 280
    };

    const float WalkStep = 0.05f;
    // The most refinement steps the rotation fit takes per frame.
    const int FitIterations = 10;

    // The head the mesh is cut against, in face-frame centimetres.
    static readonly Vector3 HeadCentre = new Vector3(0f, 4.65f, -4.2f);
    static readonly Vector3 HeadRadii = new Vector3(7.7f, 8.45f, 9.6f);
    static readonly Vector3 InverseHeadRadii =
      new Vector3(1f / HeadRadii.x, 1f / HeadRadii.y, 1f / HeadRadii.z);

    static readonly Vector2 UvPerCentimetre = new Vector2(0.0642f, 0.048f);

    readonly int _firstVertex;
    readonly Vector3[] _offsets;
    readonly Vector3[] _fitShape;
    readonly float _fitShapeSpread;
    readonly Vector3[] _fitPoints;
    readonly Quaternion _canonicalFrameInverse;

    public FaceMeshExtension(int faceVertexCount, int rows, float rowSpacing)
    {
      _firstVertex = faceVertexCount;
      Rows = Mathf.Max(0, rows);
      var ringCount = RingIndices.Length;

      var ring = new Vector3[ringCount];
      var ringCentre = Vector3.zero;
      for (var index = 0; index < ringCount; index++)
      {
        ring[index] = CanonicalFacePoints.Positions[RingIndices[index]];
        ringCentre += ring[index];
      }
      ringCentre /= ringCount;

      _offsets = new Vector3[Rows * ringCount];
      for (var index = 0; index < ringCount; index++)
        WalkOutward(ring, index, ringCentre, rowSpacing);

      var fitCount = FitIndices.Length;
      var shapeCentre = Vector3.zero;
      _fitShape = new Vector3[fitCount];
      _fitPoints = new Vector3[fitCount];
      for (var index = 0; index < fitCount; index++)
      {
        _fitShape[index] = CanonicalFacePoints.Positions[FitIndices[index]];
        shapeCentre += _fitShape[index];
      }
      shapeCentre /= fitCount;
      for (var index = 0; index < fitCount; index++)
      {
        _fitShape[index] -= shapeCentre;
        _fitShapeSpread += _fitShape[index].sqrMagnitude;
      }
      _canonicalFrameInverse = Quaternion.Inverse(
        FaceFrame(CanonicalFacePoints.Positions[454] - CanonicalFacePoints.Positions[234],
                  CanonicalFacePoints.Positions[10] - CanonicalFacePoints.Positions[4]));

      Uvs = BuildUvs(rowSpacing);
      Grid = BuildGrid();
      Triangles = BuildTriangles(ring);
    }

    public int Rows { get; }

    public int VertexCount => Rows * RingIndices.Length;

    public Vector2[] Uvs { get; }

    public Vector2[] Grid { get; }

    public int[] Triangles { get; }

    public void Place(Vector3[] meshVertices, float aspect)
    {
      if (Rows == 0)
        return;

      // Measure the head from the fit landmarks, centred on their mean.
      var fitCount = FitIndices.Length;
      var centre = Vector3.zero;
      for (var index = 0; index < fitCount; index++)
      {
        _fitPoints[index] = ToSquare(meshVertices[FitIndices[index]], aspect);
        centre += _fitPoints[index];
      }
      centre /= fitCount;

      var moment0 = Vector3.zero;
      var moment1 = Vector3.zero;
      var moment2 = Vector3.zero;
      for (var index = 0; index < fitCount; index++)
      {
        _fitPoints[index] -= centre;
        moment0 += _fitPoints[index] * _fitShape[index].x;
        moment1 += _fitPoints[index] * _fitShape[index].y;
        moment2 += _fitPoints[index] * _fitShape[index].z;
      }

      // The rotation that best carries the canonical fit shape onto the
      // measured points, refined iteratively from the face's own frame.
      var rotation = FitRotation(meshVertices, aspect, moment0, moment1, moment2);

      // The scale that best matches the rotated shape to the measured points.
      // It stays in the mesh's own units and never goes negative, so the
      // mesh doesn't flip inside out.
      var alignment = 0f;
      for (var index = 0; index < fitCount; index++)
        alignment += Vector3.Dot(_fitPoints[index], rotation * _fitShape[index]);
      var scale = alignment / _fitShapeSpread;
      if (!(scale > 0f))
        scale = 0f;

      var ringCount = RingIndices.Length;
      for (var index = 0; index < ringCount; index++)
      {
        var ringPoint = ToSquare(meshVertices[RingIndices[index]], aspect);
        for (var row = 0; row < Rows; row++)
        {
          var offset = row * ringCount + index;
          meshVertices[_firstVertex + offset] =
            FromSquare(ringPoint + rotation * (_offsets[offset] * scale), aspect);
        }
      }
    }

    Quaternion FitRotation(Vector3[] meshVertices, float aspect,
                           Vector3 column0, Vector3 column1, Vector3 column2)
    {
      var across = ToSquare(meshVertices[454], aspect) - ToSquare(meshVertices[234], aspect);
      var up = ToSquare(meshVertices[10], aspect) - ToSquare(meshVertices[4], aspect);
      var rotation = Quaternion.identity;
      // Start from the measured face's own frame, unless its axes are degenerate.
      if (Vector3.Cross(across, up).sqrMagnitude > 1e-12f)
        rotation = FaceFrame(across, up) * _canonicalFrameInverse;

      for (var iteration = 0; iteration < FitIterations; iteration++)
      {
        var axis0 = rotation * Vector3.right;
        var axis1 = rotation * Vector3.up;
        var axis2 = rotation * Vector3.forward;
        var trace = Vector3.Dot(axis0, column0) + Vector3.Dot(axis1, column1) + Vector3.Dot(axis2, column2);
        var guard = Mathf.Abs(trace) + 1e-9f;
        var correction = (Vector3.Cross(axis0, column0) + Vector3.Cross(axis1, column1) + Vector3.Cross(axis2, column2)) / guard;
        var correctionAngle = correction.magnitude;
        if (correctionAngle < 1e-7f)
          break;
        rotation = Quaternion.AngleAxis(correctionAngle * Mathf.Rad2Deg, correction / correctionAngle) * rotation;
        // Keep the quaternion at unit length against rounding drift.
        rotation.Normalize();
      }
      return rotation;
    }

    // The same orthonormal basis for measured points and canonical ones, so the
    // fit between them is a pure rotation.
    static Quaternion FaceFrame(Vector3 across, Vector3 up) =>
      Quaternion.LookRotation(across, up);

    // Folding the aspect into X and Z makes the head's proportions true on
    // the screen.
    static Vector3 ToSquare(Vector3 vertex, float aspect) =>
      new Vector3(vertex.x * aspect, vertex.y, vertex.z * aspect);

    static Vector3 FromSquare(Vector3 point, float aspect) =>
      new Vector3(point.x / aspect, point.y, point.z / aspect);

    // Walks a ring vertex outwards over the head's surface, recording its
    // offset every rowSpacing. The walked direction stays continuous, making
    // the rungs radial rather than curled.
    void WalkOutward(Vector3[] ring, int index, Vector3 ringCentre, float rowSpacing)
    {
      var count = ring.Length;
      var start = ring[index];
      var point = start;
      var size = HeadSize(point);
      var direction = Vector3.Cross(ring[(index + 1) % count] - ring[(index + count - 1) % count],
                                    HeadNormal(point)).normalized;
      // The tangent's sign depends on the ring's winding, so take whichever
      // sense of it points away from the ring's centre.
      if (Vector3.Dot(direction, point - ringCentre) < 0f)
        direction = -direction;

      var walked = 0f;
      for (var row = 0; row < Rows; row++)
      {
        var target = (row + 1) * rowSpacing;
        while (walked < target - 0.0001f)
        {
          var next = OntoHead(point + direction * Mathf.Min(WalkStep, target - walked), size);
          var step = next - point;
          if (step.sqrMagnitude < 1e-12f)
            break;
          var normal = HeadNormal(next);
          direction = (step - normal * Vector3.Dot(normal, step)).normalized;
          walked += step.magnitude;
          point = next;
        }
        _offsets[row * count + index] = point - start;
      }
    }

    static float HeadSize(Vector3 point) =>
      Vector3.Scale(point - HeadCentre, InverseHeadRadii).magnitude;

    // The point on the head's surface, scaled by size, along the ray from the
    // head's centre through the given point.
    static Vector3 OntoHead(Vector3 point, float size)
    {
      var direction = Vector3.Scale(point - HeadCentre, InverseHeadRadii).normalized;
      return HeadCentre + Vector3.Scale(direction * size, HeadRadii);
    }

    // Normals transform by the transpose of the scaling, so out by the
    // inverse radii.
    static Vector3 HeadNormal(Vector3 point) =>
      Vector3.Scale(Vector3.Scale(point - HeadCentre, InverseHeadRadii), InverseHeadRadii).normalized;

    // Row 0 is the face's own ring - the shared boundary of both meshes, so no
    // UV or normal is stored twice for those vertices.
    int Vertex(int row, int index) =>
      row == 0 ? RingIndices[index] : _firstVertex + (row - 1) * RingIndices.Length + index;

    Vector2[] BuildUvs(float rowSpacing)
    {
      var faceUvs = FaceLandmarkListMeshGeneration.UV;
      var uvs = new Vector2[_firstVertex + VertexCount];
      System.Array.Copy(faceUvs, uvs, Mathf.Min(faceUvs.Length, _firstVertex));

      var ringCount = RingIndices.Length;
      var ring = new Vector2[ringCount];
      var centre = Vector2.zero;
      for (var index = 0; index < ringCount; index++)
      {
        var point = faceUvs[RingIndices[index]];
        ring[index] = new Vector2(point.x / UvPerCentimetre.x, point.y / UvPerCentimetre.y);
        centre += ring[index];
      }
      centre /= ringCount;

      for (var index = 0; index < ringCount; index++)
      {
        // The 2D normal to the ring at this vertex, picked towards the outside.
        var tangent = ring[(index + 1) % ringCount] - ring[(index + ringCount - 1) % ringCount];
        var normal = new Vector2(tangent.y, -tangent.x).normalized;
        if (Vector2.Dot(normal, ring[index] - centre) < 0f)
          normal = -normal;

        for (var row = 1; row <= Rows; row++)
          uvs[Vertex(row, index)] = Vector2.Scale(ring[index] + normal * (row * rowSpacing), UvPerCentimetre);
      }
      return uvs;
    }

    Vector2[] BuildGrid()
    {
      var grid = new Vector2[_firstVertex + VertexCount];
      for (var row = 0; row <= Rows; row++)
        for (var index = 0; index < RingIndices.Length; index++)
          grid[Vertex(row, index)] = new Vector2(index % 2, row);
      return grid;
    }

    // One quad per gap between consecutive rows and ring vertices, wound so
    // its outward face matches the front of the face's own triangles.
    int[] BuildTriangles(Vector3[] ring)
    {
      var ringCount = RingIndices.Length;
      var triangles = new int[Rows * ringCount * 6];
      if (Rows == 0)
        return triangles;

      // Which winding faces away from the head, judged from the first row
      // against the head's normals around the ring.
      var facingSum = 0f;
      for (var index = 0; index < ringCount; index++)
      {
        var next = (index + 1) % ringCount;
        var firstRowPoint = ring[next] + _offsets[next];
        facingSum += Vector3.Dot(Vector3.Cross(ring[next] - ring[index], firstRowPoint - ring[index]),
                                 HeadNormal(ring[index]));
      }
      var flip = facingSum < 0f;

      var triangle = 0;
      for (var row = 1; row <= Rows; row++)
        for (var index = 0; index < ringCount; index++)
        {
          var next = (index + 1) % ringCount;
          var a = Vertex(row - 1, index);
          var b = Vertex(row - 1, next);
          var c = Vertex(row, index);
          var d = Vertex(row, next);
          triangles[triangle++] = a;
          triangles[triangle++] = flip ? d : b;
          triangles[triangle++] = flip ? b : d;
          triangles[triangle++] = a;
          triangles[triangle++] = flip ? c : d;
          triangles[triangle++] = flip ? d : c;
        }
      return triangles;
    }
  }
}
