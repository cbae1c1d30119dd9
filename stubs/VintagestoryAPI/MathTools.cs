// Stands in for the game's math types (Vintagestory.API.MathTools): positions, vectors, boxes,
// block faces and the small helpers the mod calls.
namespace Vintagestory.API.MathTools
{
    public class BlockPos : IEquatable<BlockPos>
    {
        public int X, Y, Z;

        public BlockPos() { }
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }

        public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public BlockPos Copy() => new(X, Y, Z);
        public BlockPos AddCopy(int dx, int dy, int dz) => new(X + dx, Y + dy, Z + dz);
        public BlockPos AddCopy(BlockFacing facing) => AddCopy(facing.Normali.X, facing.Normali.Y, facing.Normali.Z);
        public BlockPos UpCopy(int length = 1) => new(X, Y + length, Z);
        public BlockPos DownCopy(int length = 1) => new(X, Y - length, Z);
        public Vec3d ToVec3d() => new(X, Y, Z);

        public double DistanceSqTo(double x, double y, double z)
        {
            double dx = X - x, dy = Y - y, dz = Z - z;
            return dx * dx + dy * dy + dz * dz;
        }

        public bool Equals(BlockPos other) => other is not null && X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => Equals(obj as BlockPos);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    public class Vec3d
    {
        public double X, Y, Z;

        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
        public Vec3d Sub(Vec3d other) { X -= other.X; Y -= other.Y; Z -= other.Z; return this; }
        public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);

        public Vec3d Normalize()
        {
            double length = Length();
            if (length > 0) { X /= length; Y /= length; Z /= length; }
            return this;
        }

        public double DistanceTo(Vec3d other)
        {
            double dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public BlockPos AsBlockPos => new((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
        public override string ToString() => $"{X:0.##}, {Y:0.##}, {Z:0.##}";
    }

    public class Vec3f
    {
        public float X, Y, Z;
        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public class Vec3i
    {
        public int X, Y, Z;
        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
    }

    public struct FastVec3f
    {
        public float X, Y, Z;
        public FastVec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public class Size2i
    {
        public int Width, Height;
        public Size2i(int width, int height) { Width = width; Height = height; }
    }

    public class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidf() { }
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2)
        {
            X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2;
        }

        public float Width => X2 - X1;
        public float Height => Y2 - Y1;
        public float Length => Z2 - Z1;
        public Cuboidd ToDouble() => new(X1, Y1, Z1, X2, Y2, Z2);
    }

    public class Cuboidd
    {
        public double X1, Y1, Z1, X2, Y2, Z2;

        public Cuboidd(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2;
        }

        public Cuboidd Translate(double x, double y, double z)
        {
            X1 += x; X2 += x; Y1 += y; Y2 += y; Z1 += z; Z2 += z;
            return this;
        }

        /// Distance from the point to the nearest point of the box; 0 inside it.
        public double ShortestDistanceFrom(Vec3d point)
        {
            double dx = Math.Max(0, Math.Max(X1 - point.X, point.X - X2));
            double dy = Math.Max(0, Math.Max(Y1 - point.Y, point.Y - Y2));
            double dz = Math.Max(0, Math.Max(Z1 - point.Z, point.Z - Z2));
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public class BlockFacing
    {
        public static readonly BlockFacing NORTH = new(0, "north", new Vec3i(0, 0, -1));
        public static readonly BlockFacing EAST = new(1, "east", new Vec3i(1, 0, 0));
        public static readonly BlockFacing SOUTH = new(2, "south", new Vec3i(0, 0, 1));
        public static readonly BlockFacing WEST = new(3, "west", new Vec3i(-1, 0, 0));
        public static readonly BlockFacing UP = new(4, "up", new Vec3i(0, 1, 0));
        public static readonly BlockFacing DOWN = new(5, "down", new Vec3i(0, -1, 0));

        public static readonly BlockFacing[] HORIZONTALS = { NORTH, EAST, SOUTH, WEST };
        public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };

        public int Index { get; }
        public string Code { get; }
        public Vec3i Normali { get; }

        BlockFacing(int index, string code, Vec3i normal) { Index = index; Code = code; Normali = normal; }
    }

    public static class GameMath
    {
        public static float Lerp(float from, float to, float t) => from + (to - from) * t;
    }

    public static class ColorUtil
    {
        /// Packs four channels into one int as the game's particles take them.
        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (r << 16) | (g << 8) | b;
    }
}
