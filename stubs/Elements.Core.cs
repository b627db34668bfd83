// Stands in for the outside library Elements.Core, which no registry serves; written from the
// calls that StrikePose makes. The math hands on to System.Numerics. Y is up, Z is forward, X is
// right.
using System;
using System.Numerics;

namespace Elements.Core;

public struct float3 {
    public float x;
    public float y;
    public float z;

    public float3(float x, float y, float z) {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static float3 Zero => new(0f, 0f, 0f);
    public static float3 Up => new(0f, 1f, 0f);
    public static float3 Down => new(0f, -1f, 0f);
    public static float3 Forward => new(0f, 0f, 1f);

    public float Magnitude => ((Vector3)this).Length();
    public float3 Normalized => Vector3.Normalize(this);

    public static implicit operator Vector3(float3 v) => new(v.x, v.y, v.z);
    public static implicit operator float3(Vector3 v) => new(v.X, v.Y, v.Z);

    public static float3 operator +(float3 a, float3 b) => (Vector3)a + (Vector3)b;
    public static float3 operator -(float3 a, float3 b) => (Vector3)a - (Vector3)b;
    public static float3 operator -(float3 a) => -(Vector3)a;
    public static float3 operator *(float3 a, float b) => (Vector3)a * b;
    public static float3 operator *(float a, float3 b) => a * (Vector3)b;
    public static float3 operator /(float3 a, float b) => (Vector3)a / b;

    public override string ToString() => $"({x:F3}, {y:F3}, {z:F3})";
}

public struct floatQ {
    public float x;
    public float y;
    public float z;
    public float w;

    public floatQ(float x, float y, float z, float w) {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static floatQ Identity => new(0f, 0f, 0f, 1f);

    public floatQ Inverted => Quaternion.Inverse(this);

    public static implicit operator Quaternion(floatQ q) => new(q.x, q.y, q.z, q.w);
    public static implicit operator floatQ(Quaternion q) => new(q.X, q.Y, q.Z, q.W);

    /// <summary>
    /// Turns +Z onto forward and +Y onto up (up is first made square to forward).
    /// </summary>
    public static floatQ LookRotation(in float3 forward, in float3 up) {
        var f = Vector3.Normalize(forward);
        var right = Vector3.Normalize(Vector3.Cross(up, f));
        var u = Vector3.Cross(f, right);
        var m = new Matrix4x4(right.X, right.Y, right.Z, 0f, u.X, u.Y, u.Z, 0f, f.X, f.Y, f.Z, 0f, 0f, 0f, 0f, 1f);
        return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(m));
    }

    /// <summary>
    /// The shortest turn from one direction onto another.
    /// </summary>
    public static floatQ FromToRotation(in float3 from, in float3 to) {
        var a = Vector3.Normalize(from);
        var b = Vector3.Normalize(to);
        var dot = Math.Clamp(Vector3.Dot(a, b), -1f, 1f);
        var axis = Vector3.Cross(a, b);
        if (axis.LengthSquared() < 1e-12f) {
            if (dot > 0f) return Identity;
            axis = Vector3.Cross(a, MathF.Abs(a.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY);
        }
        return Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), MathF.Acos(dot));
    }

    public static floatQ operator *(floatQ a, floatQ b) => (Quaternion)a * (Quaternion)b;
    public static float3 operator *(floatQ q, float3 v) => Vector3.Transform(v, q);

    public override string ToString() => $"({x:F3}, {y:F3}, {z:F3}, {w:F3})";
}

public static class MathX {
    public static float Distance(in float3 a, in float3 b) => Vector3.Distance(a, b);
    public static float Dot(in float3 a, in float3 b) => Vector3.Dot(a, b);
    public static float3 Cross(in float3 a, in float3 b) => Vector3.Cross(a, b);
    public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static bool Approximately(float a, float b, float epsilon) => MathF.Abs(a - b) <= epsilon;
}

/// <summary>
/// A list that lives in place: its default value is empty, and Add grows it where it stands, so
/// it can sit in an array element.
/// </summary>
public struct SlimList<T> {
    private T[]? _items;

    public int Count { get; private set; }

    public void Add(T item) {
        if (_items == null || Count == _items.Length) Array.Resize(ref _items, Math.Max(4, Count * 2));
        _items[Count++] = item;
    }

    public ReadOnlySpan<T>.Enumerator GetEnumerator() => new ReadOnlySpan<T>(_items, 0, Count).GetEnumerator();
}
