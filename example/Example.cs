/*
 * Runs the library end to end in a temporary folder: it encodes and converts a small plain module
 * to IES text and prints it, then computes grid statistics and a veiling luminance, and sets and
 * resets flux-trace walls.
 */
#:project ../src/SSLibCLI.csproj
using Lorvolin.LuminousPlanner.SSLibCLI;

string dir = Directory.CreateTempSubdirectory().FullName, ies = Path.Combine(dir, "demo.ies");
File.WriteAllText(Path.Combine(dir, "demo.ssh"), "3 2\n0 45 90\n0 90\n100 80 10\n120 90 20\n");

using var lib = new sslib();
lib.SetHaikoDirectory(dir);
Console.WriteLine($"EncodeSSHFile: {lib.EncodeSSHFile(0, "DEMO-1", "demo.ssh")}");
Console.WriteLine($"ConvertSSHtoIES: {lib.ConvertSSHtoIES("demo.ssh", ies, "DEMO-1", "LED", 1, 1, 1000, 0.6, 0.1, 20)}");
Console.WriteLine(File.ReadAllText(ies));

double max = 0, min = 0, ave = 0;
int num = 0;
// The 2 x 2 grid holds 100 at (0,0), 200 at (1,0), 300 at (0,1) and 400 at (1,1); the block square
// from -1 to 2 covers all four points, and the trim square from 0.5 to 1.5 removes (1,1).
int ret = lib.CalcIlluminanceStatistic([100, 200, 300, 400], 2, 2, 1, 1, [-1, -1, 2, -1, 2, 2, -1, 2], 4,
    [0.5, 0.5, 1.5, 0.5, 1.5, 1.5, 0.5, 1.5], [4], 1, ref max, ref min, ref ave, ref num);
Console.WriteLine($"CalcIlluminanceStatistic: {ret} max {max} min {min} average {ave} points {num}");
Console.WriteLine($"CalcVeilingLuminanceEnvironment(500 lx, 0.2): {lib.CalcVeilingLuminanceEnvironment(500, 0.2)}");

var s = new FluxTrace_Surface { org = [0, 0, 0], vectn = [0, 0, 1], vecth = [1, 0, 0], vectv = [0, 1, 0], npoly = 3, poly = [0, 0, 1, 0, 0, 1] };
Console.WriteLine($"FluxTrace_SetWall: {lib.FluxTrace_SetWall([s], [s])}, FluxTrace_ResetWall: {lib.FluxTrace_ResetWall()}");
