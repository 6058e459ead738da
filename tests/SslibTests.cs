/*
 * xUnit tests each use their own temporary folder. They run the module encode, convert and decode
 * cycle and its error codes, check statistics and uniformities against a hand-traced 4 x 3 grid,
 * check the veiling luminance formula, and set and reset flux-trace walls before disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lorvolin.LuminousPlanner.SSLibCLI;
using Xunit;

public class SslibTests
{
    /// <summary>
    /// 3 vertical angles, 2 horizontal angles and 6 candela values make the 13 tokens ssh_parse
    /// requires.
    /// </summary>
    const string Module = "3 2\n0 45 90\n0 90\n100 80 10\n120 90 20\n";

    static sslib InFolder(out string dir)
    {
        // A fresh directory per call keeps tests from sharing module files.
        dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "m.ssh"), Module);
        var lib = new sslib();
        lib.SetHaikoDirectory(dir);
        return lib;
    }

    [Fact]
    public void ModuleIsEncodedConvertedAndDecoded()
    {
        using var lib = InFolder(out string dir);
        string ssh = Path.Combine(dir, "m.ssh"), ies = Path.Combine(dir, "m.ies");
        Assert.Equal(0, lib.EncodeSSHFile(0, "ABC-1", "m.ssh"));
        Assert.StartsWith("SSHE", File.ReadAllText(ssh));
        Assert.Equal(0, lib.ConvertSSHtoIES("m.ssh", ies, "ABC-1", "LED", 0.9, 2, 1000, 0.2, 0.1, 12.5));
        string[] lines = File.ReadAllLines(ies);
        // Indexes 0 to 3 hold the header, LUMCAT, LAMP and TILT lines; width 0.1 comes before
        // length 0.2.
        Assert.Equal("2 1000 0.9 3 2 1 2 0.1 0.2 0", lines[4]);
        // The last line holds the candela values of the second horizontal angle.
        Assert.Equal("120 90 20", lines[^1]);
        Assert.Equal(0, lib.EncodeSSHFile(1, "ABC-1", "m.ssh"));
        // Decoding restores the original text exactly.
        Assert.Equal(Module, File.ReadAllText(ssh));
    }

    [Fact]
    public void ModuleErrorsReturnTheirCodes()
    {
        using var lib = InFolder(out string dir);
        Assert.Equal(-1, lib.EncodeSSHFile(0, "A", "none.ssh"));
        Assert.Equal(-1, lib.ConvertSSHtoIES("none.ssh", Path.Combine(dir, "x.ies"), "A", "", 1, 1, 1, 0, 0, 1));
        // The folder "no" does not exist, so the write fails.
        Assert.Equal(-3, lib.ConvertSSHtoIES("m.ssh", Path.Combine(dir, "no", "x.ies"), "A", "", 1, 1, 1, 0, 0, 1));
        // Decoding a plain module, and later encoding an encoded one, are mode mismatches.
        Assert.Equal(-2, lib.EncodeSSHFile(1, "A", "m.ssh"));
        Assert.Equal(0, lib.EncodeSSHFile(0, "A", "m.ssh"));
        Assert.Equal(-2, lib.EncodeSSHFile(0, "A", "m.ssh"));
        // Product code B cannot decrypt a module encoded under A, so both decoding and converting
        // fail.
        Assert.Equal(-2, lib.EncodeSSHFile(1, "B", "m.ssh"));
        Assert.Equal(-2, lib.ConvertSSHtoIES("m.ssh", Path.Combine(dir, "x.ies"), "B", "", 1, 1, 1, 0, 0, 1));
    }

    // 4 x 3 grid, e = 1 + i + 10 j; the block holds i <= 2, the trims leave out (1, 1) and (2, 2)
    static readonly double[] E = { 1, 2, 3, 4, 11, 12, 13, 14, 21, 22, 23, 24 };
    /// <summary>
    /// A square around (1, 1) followed by a triangle around (2, 2); the counts 4 and 3 split the 14
    /// numbers.
    /// </summary>
    static readonly double[] Trims = { 0.5, 0.5, 1.5, 0.5, 1.5, 1.5, 0.5, 1.5, 1.5, 1.5, 2.5, 1.5, 2, 2.5 };

    [Fact]
    public void StatisticCountsPointsInsideTheBlockLessTrims()
    {
        using var lib = new sslib();
        double max = 0, min = 0, ave = 0, u_min_average = 0, u_min_max = 0, u_average_max = 0;
        int num = 0;
        double[] block = { -0.5, -0.5, 2.5, -0.5, 2.5, 2.5, -0.5, 2.5 };
        Assert.Equal(0, lib.CalcIlluminanceStatistic(E, 4, 3, 1, 1, block, 4, Trims, new[] { 4, 3 }, 2, ref max, ref min, ref ave, ref num));
        // The remaining points 1, 2, 3, 11, 13, 21 and 22 number seven and sum to 73.
        Assert.Equal((22.0, 1.0, 7), (max, min, num));
        Assert.Equal(73.0 / 7, ave, 9);
        lib.CalcIlluminanceStatistic2(E, 4, 3, 1, 1, block, 4, Trims, new[] { 4, 3 }, 2, ref max, ref min, ref ave, ref u_min_average, ref u_min_max, ref u_average_max, ref num);
        Assert.Equal(7.0 / 73, u_min_average, 9);
        Assert.Equal(1.0 / 22, u_min_max, 9);
        Assert.Equal(73.0 / 154, u_average_max, 9);

        // This square contains no integer grid point, so nothing is counted.
        double[] empty = { 0.2, 0.2, 0.8, 0.2, 0.8, 0.8, 0.2, 0.8 };
        Assert.Equal(-1, lib.CalcIlluminanceStatistic(E, 4, 3, 1, 1, empty, 4, Trims, new[] { 4, 3 }, 2, ref max, ref min, ref ave, ref num));
        Assert.Equal(0, num);
    }

    [Fact]
    public void VeilingLuminanceOfTheEnvironment()
    {
        using var lib = new sslib();
        Assert.Equal(3.5 / Math.PI, lib.CalcVeilingLuminanceEnvironment(500, 0.2), 12);
    }

    [Fact]
    public void WallsAreSetResetAndReleased()
    {
        var s = new FluxTrace_Surface { org = new double[3], vectn = new double[] { 0, 0, 1 }, vecth = new double[] { 1, 0, 0 }, vectv = new double[] { 0, 1, 0 }, npoly = 3, poly = new List<double> { 0, 0, 1, 0, 0, 1 } };
        var lib = new sslib();
        Assert.True(lib.FluxTrace_SetWall(new List<FluxTrace_Surface> { s }, new List<FluxTrace_Surface> { s, s }));
        // A second reset in a row still reports true.
        Assert.True(lib.FluxTrace_ResetWall());
        Assert.True(lib.FluxTrace_ResetWall());
        Assert.True(lib.FluxTrace_SetWall(new List<FluxTrace_Surface> { s, s }, new List<FluxTrace_Surface>()));
        lib.Dispose();
    }
}
