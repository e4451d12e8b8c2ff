/*
 * Holds one parsed FBX node as a tree: a name, its values in order, and its child nodes. Find and
 * FindAll look only at direct children by exact name, so deeper nodes are reached by chaining
 * calls. Long, Number and Text read one value by position, and they fall back to 0 or null when
 * the index is past the end or the value has another type. Longs, Ints and Doubles read the values
 * of a named child whether those come as one array in its first value or as a run of single
 * numbers.
 */
using System;
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Core.Models;

/// <summary>
/// One node of an FBX file. A node is a name, the values that follow that name,
/// and the nodes it owns.
/// </summary>
/// <example>
/// Model: 5534816993856, "Model::Ch42_1_Avatar", "Mesh" {
///     Version: 232
///     Properties70:  {
///         P: "RotationPivot", "Vector3D", "Vector", "",0,0,0
///     }
///     Shading: T
///     Culling: "CullingOff"
/// }
/// </example>
public sealed class FbxNode {
    public FbxNode(string name) { Name = name; }

    public string Name { get; }
    public List<object> Values { get; } = new();
    public List<FbxNode> Children { get; } = new();

    public FbxNode Find(string name) {
        foreach (FbxNode node in Children) if (node.Name == name) return node;
        return null;
    }

    public IEnumerable<FbxNode> FindAll(string name) {
        foreach (FbxNode node in Children) if (node.Name == name) yield return node;
    }

    /// <summary>
    /// A long is returned as is and a double is cast, dropping the fraction, so 2.9 reads as 2;
    /// strings and arrays read as 0.
    /// </summary>
    public long Long(int index = 0) { return index < Values.Count ? Values[index] is long id ? id : Values[index] is double number ? (long)number : 0 : 0; }
    public double Number(int index = 0) { return index < Values.Count ? Values[index] is double number ? number : Values[index] is long number2 ? number2 : 0 : 0; }
    public string Text(int index = 0) { return index < Values.Count ? Values[index] as string : null; }

    public int[] Ints(string name) {
        long[] longs = Longs(name);
        // A missing or unreadable child stays null instead of becoming an empty array.
        return longs == null ? null : Array.ConvertAll(longs, value => (int)value);
    }

    public long[] Longs(string name) {
        FbxNode node = Find(name);
        if (node == null || node.Values.Count == 0) return null;
        // The first value decides the form. A long[] comes back as the node's own array, other
        // arrays are converted, and a first value of any other type yields null.
        switch (node.Values[0]) {
            case long[] array: return array;
            case int[] array: return Array.ConvertAll(array, value => (long)value);
            case double[] array: return Array.ConvertAll(array, value => (long)value);
            case long: case double: {
                var result = new long[node.Values.Count];
                // Scalar values are read one by one through Long, so a mixed entry such as a
                // string turns into 0.
                for (int i = 0; i < result.Length; i++) result[i] = node.Long(i);
                return result;
            }
        }
        return null;
    }

    public double[] Doubles(string name) {
        FbxNode node = Find(name);
        if (node == null || node.Values.Count == 0) return null;
        switch (node.Values[0]) {
            case double[] array: return array;
            case float[] array: return Array.ConvertAll(array, value => (double)value);
            case int[] array: return Array.ConvertAll(array, value => (double)value);
            case long[] array: return Array.ConvertAll(array, value => (double)value);
            case long: case double: {
                var result = new double[node.Values.Count];
                // Each entry goes through Number, so longs widen to doubles and non-numeric
                // entries become 0.
                for (int i = 0; i < result.Length; i++) result[i] = node.Number(i);
                return result;
            }
        }
        return null;
    }
}
