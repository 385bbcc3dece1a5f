using System;
using System.IO;
using System.Linq;
using Keys = System.Windows.Forms.Keys;
using GTA;
using GTA.Math;
using GTA.UI;
using Xunit;

// Drives BC_KITT_Scanner as the script host does. The stand-in's world is static, so the tests stay
// in this one class, which xunit runs one test at a time, and each starts from a fresh world.
public sealed class BC_KITT_ScannerTests
{
    private static readonly string folder = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string logPath = Path.Combine(folder, "BC_KITT_Scanner.log");
    private readonly Model model = new Model("bc_kitt");

    public BC_KITT_ScannerTests()
    {
        World.Entities.Clear();
        Model.CdImage.Clear();
        Model.CdImage.Add("bc_kitt");
        Model.Loaded.Clear();
        Game.GameTime = 0;
        Game.Player = new Player();
        Screen.LastSubtitle = null;
        File.Delete(logPath);
    }

    private static void Frame(BC_KITT_Scanner script)
    {
        World.Polygons.Clear();
        Game.GameTime += 20;
        script.RaiseTick();
    }

    private Vehicle Car(Vector3 position, float heading)
    {
        model.Request();
        return World.CreateVehicle(model, position, heading);
    }

    [Fact]
    public void LoadCountsTheTrianglesAndABadRowLeavesTheScannerOff()
    {
        new BC_KITT_Scanner();
        Assert.Contains("Loaded 4 scanner triangles", File.ReadAllLines(logPath).Last());

        string surfaces = Path.Combine(folder, "BC_KITT_scanner_surfaces.csv");
        string[] shipped = File.ReadAllLines(surfaces);
        try
        {
            File.WriteAllLines(surfaces, new[] { shipped[0], shipped[1], "0,0,0", shipped[2] });
            BC_KITT_Scanner script = new BC_KITT_Scanner();
            Assert.Contains("Bad surface row", File.ReadAllText(logPath));
            Car(new Vector3(0f, 4f, 0f), 0f);
            Frame(script);
            Assert.Empty(World.Polygons);
            // The two rows before the bad one are the lower strip, which ends at z .6.
            script.RaiseKeyDown(Keys.F7 | Keys.Control);
            Frame(script);
            Assert.NotEmpty(World.Polygons);
            Assert.All(World.Polygons.SelectMany(p => p.Points), p => Assert.InRange(p.Z, .55f, .601f));
        }
        finally
        {
            File.WriteAllLines(surfaces, shipped);
        }
    }

    [Fact]
    public void F7SeatsThePlayerInANewCarOrSaysWhyNot()
    {
        BC_KITT_Scanner script = new BC_KITT_Scanner();
        Ped player = Game.Player.Character;
        player.Position = new Vector3(10f, 20f, 0f);
        player.Heading = 90f;
        script.RaiseKeyDown(Keys.F7);
        Frame(script);
        Vehicle car = player.CurrentVehicle;
        Assert.Equal(6f, car.Position.X, 3);
        Assert.Equal(20f, car.Position.Y, 3);
        Assert.Equal(90f, car.Heading);
        Assert.True(car.IsPersistent);
        Assert.Equal("ZENNORA KITT | Ctrl+F7: scanner", Screen.LastSubtitle);

        // A model that is still not loaded ten seconds after the request times out.
        script.RaiseKeyDown(Keys.F7);
        model.MarkAsNoLongerNeeded();
        Game.GameTime += 10000;
        Frame(script);
        Assert.Equal("BC_KITT model request timed out.", Screen.LastSubtitle);

        Model.CdImage.Clear();
        script.RaiseKeyDown(Keys.F7);
        Frame(script);
        Assert.StartsWith("BC_KITT DLC not loaded.", Screen.LastSubtitle);
        Assert.Single(World.Entities);
    }

    [Fact]
    public void CtrlF7SwitchesTheScannerOffAndOn()
    {
        BC_KITT_Scanner script = new BC_KITT_Scanner();
        Car(new Vector3(0f, 4f, 0f), 0f);
        script.RaiseKeyDown(Keys.F7 | Keys.Control);
        Frame(script);
        Assert.Equal("GALDALIA KITT scanner: OFF", Screen.LastSubtitle);
        Assert.Empty(World.Polygons);
        script.RaiseKeyDown(Keys.F7 | Keys.Control);
        Frame(script);
        Assert.Equal("GALDALIA KITT scanner: ON", Screen.LastSubtitle);
        Assert.NotEmpty(World.Polygons);
        Assert.Single(World.Entities);
    }

    [Fact]
    public void TheSweepLightsTheMiddleOfEachStripOnNearbyCars()
    {
        BC_KITT_Scanner script = new BC_KITT_Scanner();
        Vehicle car = Car(new Vector3(100f, 50f, 10f), 90f);
        // This one is beyond 120 m of the player, so nothing is drawn on it.
        Car(new Vector3(0f, 130f, 0f), 0f);
        Game.GameTime = 1600 * 3 + 400 - 20;
        Frame(script);
        AssertSweep(.55f);

        car.DoorAngleRatios[4] = .04f;
        Game.GameTime -= 20;
        Frame(script);
        AssertSweep(.62f);
    }

    // At phase .25 the bands cover u .41 to .59 of each strip, x -.144 to .144 m across the 1.6 m
    // nose. The car stands at (100, 50, 10) facing -X, so world X is 100 - y, Y is 50 + x and Z is
    // 10 + z.
    private static void AssertSweep(float lowestZ)
    {
        for (int i = 0; i < World.Polygons.Count; i += 2)
        {
            Assert.Equal(World.Polygons[i].Points.Reverse(), World.Polygons[i + 1].Points);
        }
        Assert.All(World.Polygons, p => Assert.Equal(new[] { 0, 0, 255 }, new[] { p.Green, p.Blue, p.Alpha }));
        Assert.Equal(new[] { 15, 45, 135, 255 }, World.Polygons.Select(p => p.Red).Distinct().OrderBy(r => r));
        Assert.All(World.Polygons.Where(p => p.Red == 255).SelectMany(p => p.Points), p => Assert.InRange(p.Y - 50f, -.037f, .037f));
        Vector3[] points = World.Polygons.SelectMany(p => p.Points).ToArray();
        Assert.All(points, p => Assert.Equal(2.3f, 100f - p.X, 3));
        Assert.Equal(-.144f, points.Min(p => p.Y - 50f), 3);
        Assert.Equal(.144f, points.Max(p => p.Y - 50f), 3);
        Assert.Equal(lowestZ, points.Min(p => p.Z - 10f), 3);
        Assert.Equal(.67f, points.Max(p => p.Z - 10f), 3);
    }
}
