/*
 * Asserts that two vectors agree in each component within a tolerance, 1e-4 by default, and prints
 * both vectors when they differ.
 */
using System;
using UnityEngine;
using Xunit;

namespace Icewindheim.Tests;

internal static class TestMath
{
    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-4f) =>
        Assert.True(Math.Abs(expected.x - actual.x) <= tolerance && Math.Abs(expected.y - actual.y) <= tolerance
            && Math.Abs(expected.z - actual.z) <= tolerance, $"expected ({expected.x}, {expected.y}, {expected.z}), got ({actual.x}, {actual.y}, {actual.z})");
}
