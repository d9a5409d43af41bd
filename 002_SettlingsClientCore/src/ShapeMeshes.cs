using System.Numerics;
namespace Settlings.Client.Core;

// Triangle meshes for the block shapes, each filling a unit cube centred on the origin.
public static class ShapeMeshes
{
    // Segments around a round shape.
    private const int Round = 12;

    public static (Vector3[] Triangles, Vector3[] Normals)? Triangles(BlockShape shape)
    {
        // x is to the east, z is hex north, y is up.
        var faces = new List<Vector3>();
        void Triangle(Vector3 a, Vector3 b, Vector3 c) => faces.AddRange([a, b, c]);
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d) { Triangle(a, b, c); Triangle(a, c, d); }

        // A point on a ring around the y axis, at one of the Round steps.
        Vector3 Rim(int step, float radius, float height)
        {
            // Step Round gives the same point as step zero, so a loop over j up to Round - 1
            // closes the ring.
            var (s, c) = MathF.SinCos(2 * MathF.PI * step / Round);
            return new Vector3(c * radius, height, s * radius);
        }

        var bottom = new Vector3(0, -0.5f, 0);
        var top = new Vector3(0, 0.5f, 0);
        switch (shape)
        {
            // Both gables get the same ridge along z here; GableX is not turned anywhere in this
            // method.
            case BlockShape.GableZ:
            case BlockShape.GableX:
                // Two slopes from the floor's edges meeting in a ridge along z over the middle.
                var f = new Vector3(-0.50f, -0.5f, -0.50f);
                var g = new Vector3( 0.50f, -0.5f, -0.50f);
                var h = new Vector3( 0.50f, -0.5f,  0.50f);
                var i = new Vector3(-0.50f, -0.5f,  0.50f);
                var k = new Vector3( 0.00f,  0.5f, -0.50f);
                var m = new Vector3( 0.00f,  0.5f,  0.50f);
                Quad(f, i, m, k); Quad(h, g, k, m);     // slopes
                Triangle(i, h, m); Triangle(g, f, k);   // ends
                Quad(f, g, h, i);                       // floor
                break;
            case BlockShape.Cylinder:
            case BlockShape.CylinderX:                  // lying on its side
                for (var j = 0; j < Round; j++)
                {
                    Quad(Rim(j, .5f, -.5f), Rim(j + 1, .5f, -.5f), Rim(j + 1, .5f, .5f), Rim(j, .5f, .5f));
                    Triangle(top, Rim(j, .5f, .5f), Rim(j + 1, .5f, .5f));
                    Triangle(bottom, Rim(j + 1, .5f, -.5f), Rim(j, .5f, -.5f));
                }
                break;

            case BlockShape.Dome:
                // A dome from the floor up: rings towards its pole.
                for (var j = 0; j < Round; j++)
                {
                    for (var ring = 0; ring < 2; ring++)
                    {
                        // Two rings of 30 degrees each reach 60 degrees of latitude; the remaining
                        // cap is closed by one fan to the top.
                        var (ay, ar) = MathF.SinCos(MathF.PI / 6 * ring);
                        var (by, br) = MathF.SinCos(MathF.PI / 6 * (ring + 1));
                        Quad(Rim(j, .5f * ar, ay - .5f), Rim(j + 1, .5f * ar, ay - .5f),
                             Rim(j + 1, .5f * br, by - .5f), Rim(j, .5f * br, by - .5f));
                    }
                    var pole = MathF.Sin(MathF.PI / 3) - .5f;
                    var level = .5f * MathF.Cos(MathF.PI / 3);
                    Triangle(top, Rim(j, level, pole), Rim(j + 1, level, pole));
                    Triangle(bottom, Rim(j + 1, .5f, -.5f), Rim(j, .5f, -.5f));
                }
                break;

            case BlockShape.Cone:
                for (var j = 0; j < Round; j++)
                {
                    Triangle(top, Rim(j, .5f, -.5f), Rim(j + 1, .5f, -.5f));
                    Triangle(bottom, Rim(j + 1, .5f, -.5f), Rim(j, .5f, -.5f));
                }
                break;

            case BlockShape.Pyramid:
                // Four sides over a square floor.
                var sides = new[] { new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f), new Vector3(0.5f, -0.5f, 0.5f), new Vector3(-0.5f, -0.5f, 0.5f) };
                for (var j = 0; j < 4; j++) Triangle(top, sides[j], sides[(j + 1) % 4]);
                Quad(sides[0], sides[1], sides[2], sides[3]);
                break;

            default: return null;   // no mesh for any other shape
        }
        // Rotating by a quarter turn about z lays the cylinder on its side, its axis now along x.
        if (shape == BlockShape.CylinderX)
            // Swap x and y: what ran round the y axis now runs round the x axis, its tube along the x.
            for (var i = 0; i < faces.Count; i++) faces[i] = new Vector3(faces[i].Y, -faces[i].X, faces[i].Z);

        // Lit per face: each normal is turned to point away from a point inside the shape, and the
        // faces whose winding already pointed outwards have their last two corners swapped.
        var middle = shape == BlockShape.CylinderX ? Vector3.Zero : new Vector3(0, -0.3f, 0);
        var normals = new Vector3[faces.Count];
        for (var i = 0; i < faces.Count; i += 3)
        {
            var side = Vector3.Normalize(Vector3.Cross(faces[i + 1] - faces[i], faces[i + 2] - faces[i]));
            // The winding is reversed whenever the normal faces outward, so outward normals leave
            // each triangle wound clockwise seen from outside; a renderer must cull to match.
            if (Vector3.Dot(side, (faces[i] + faces[i + 1] + faces[i + 2]) / 3 - middle) < 0)
                side = -side;
            else (faces[i + 1], faces[i + 2]) = (faces[i + 2], faces[i + 1]);
            normals[i] = normals[i + 1] = normals[i + 2] = side;
        }
        return ([.. faces], normals);
    }
}
