/*
 * Spawns one vehicle model on F7 and draws a moving red light band over triangles of every nearby
 * vehicle of that model. The constructor loads the triangles from a CSV file, and each vertex
 * carries a U value that places it along the sweep. Each tick first handles any pending spawn
 * request. It then refreshes the nearby-vehicle list once per second, slices every triangle into
 * eight U bands around the current sweep position, and draws them. Ctrl+F7 toggles drawing, and a
 * failed load starts with drawing off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public sealed class BC_KITT_Scanner : Script
{
    private bool spawnPending;
    private int nextScan;
    private int spawnDeadline;
    /// <summary>
    /// Uses the application base directory if the CSV is there; otherwise it assumes a "scripts"
    /// subfolder, without checking that it exists.
    /// </summary>
    private static string ResolveScriptsDirectory()
    {
        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        if (File.Exists(Path.Combine(baseDirectory, "BC_KITT_scanner_surfaces.csv")))
        {
            return baseDirectory;
        }

        return Path.Combine(baseDirectory, "scripts");
    }
    /// <summary>
    /// If the main log write throws, it retries under the local application data folder. A second
    /// failure is swallowed, so logging never throws.
    /// </summary>
    private void Log(string message)
    {
        try
        {
            File.AppendAllText(Path.Combine(scriptsDirectory, "BC_KITT_Scanner.log"), message + "\r\n");
        }
        catch
        {
            try
            {
                string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENNORA", "BC_KITT");
                Directory.CreateDirectory(fallback);
                File.AppendAllText(Path.Combine(fallback, "BC_KITT_Scanner.log"), message + "\r\n");
            }
            catch
            {
            }
        }
    }
    private readonly List<Surface> surfaces = new List<Surface>();
    private readonly Model model = new Model("bc_kitt");
    private Vehicle[] vehicles = new Vehicle[0];
    private bool enabled = true;
    private readonly string scriptsDirectory = ResolveScriptsDirectory();

    public BC_KITT_Scanner()
    {
        // Zero interval runs the tick as often as the host allows, which keeps the sweep animating
        // smoothly.
        Interval = 0;
        try
        {
            string path = Path.Combine(scriptsDirectory, "BC_KITT_scanner_surfaces.csv");
            foreach (string row in File.ReadAllLines(path))
            {
                if (string.IsNullOrWhiteSpace(row)) continue;
                string[] data = row.Split(',');
                // A row with any other field count throws, ends loading and disables drawing.
                // Triangles added before that row stay, and Ctrl+F7 can still switch drawing back
                // on.
                if (data.Length != 15) throw new Exception("Bad surface row");
                Vertex[] vertices = new Vertex[3];
                for (int vertex = 0; vertex < 3; vertex++)
                {
                    int c = vertex * 5;
                    vertices[vertex] = new Vertex(new Vector3(Parse(data[c]), Parse(data[c + 1]), Parse(data[c + 2])), Parse(data[c + 3]));
                }
                // A triangle is front when its mean U is below 0.5. For example, U values 0.1, 0.2
                // and 0.3 average 0.2, so it is front.
                surfaces.Add(new Surface { Vertices = vertices, Front = (vertices[0].U + vertices[1].U + vertices[2].U) / 3f < .5f });
            }
            Log(DateTime.UtcNow.ToString("o") + " revision=1.0.1 Loaded " + surfaces.Count + " scanner triangles. F7 spawn, Ctrl+F7 scanner toggle.");
        }
        catch (Exception ex) { Log(ex.ToString()); enabled = false; }
        Tick += OnTick;
        KeyDown += OnKey;
    }
    private static float Parse(string value) { return float.Parse(value, CultureInfo.InvariantCulture); }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.F7) return;
        if (e.Control)
        {
            enabled = !enabled;
            GTA.UI.Screen.ShowSubtitle("GALDALIA KITT scanner: " + (enabled ? "ON" : "OFF"), 2500);
            return;
        }
        // Checks that the model exists as a vehicle before requesting it, so a missing model never
        // leaves a request pending.
        if (!model.IsInCdImage || !model.IsVehicle)
        {
            GTA.UI.Screen.ShowSubtitle("BC_KITT DLC not loaded. Check dlclist.xml and restart Story Mode.", 5000);
            return;
        }
        model.Request();
        spawnPending = true;
        // The spawn is abandoned if the model has not loaded within 10000 ms of game time.
        spawnDeadline = Game.GameTime + 10000;
    }

    private void OnTick(object sender, EventArgs e)
    {
        if (spawnPending && model.IsLoaded)
        {
            Ped player = Game.Player.Character;
            Vehicle vehicle = World.CreateVehicle(model, player.Position + player.ForwardVector * 4f, player.Heading);
            if (vehicle != null)
            {
                vehicle.IsPersistent = true;
                player.SetIntoVehicle(vehicle, VehicleSeat.Driver);
                GTA.UI.Screen.ShowSubtitle("ZENNORA KITT | Ctrl+F7: scanner", 4000);
            }
            spawnPending = false;
            model.MarkAsNoLongerNeeded();
            // Resetting to 0 makes the scan just below run this same tick, so the new car is drawn
            // at once.
            nextScan = 0;
        }
        else if (spawnPending && Game.GameTime > spawnDeadline)
        {
            spawnPending = false;
            GTA.UI.Screen.ShowSubtitle("BC_KITT model request timed out.", 4000);
        }

        // Spawn handling above still runs while drawing is off.
        if (!enabled) return;
        if (Game.GameTime >= nextScan)
        {
            vehicles = World.GetNearbyVehicles(Game.Player.Character.Position, 120f, model);
            nextScan = Game.GameTime + 1000;
        }

        // A 1600 ms cycle gives a triangle wave from 0 to 1 and back, so start moves between 0.09
        // and 0.91. At GameTime 400, phase is 0.25, position is 0.5 and start is 0.5.
        double phase = (Game.GameTime % 1600) / 1600.0;
        float position = (float)(phase < .5 ? phase * 2.0 : (1.0 - phase) * 2.0);
        float start = .09f + position * .82f;
        foreach (Vehicle car in vehicles)
        {
            if (car == null || !car.Exists()) continue;
            // Door index 4 counts as closed below a 0.04 open ratio. Front triangles are drawn
            // only while it is closed.
            bool doorClosed = Function.Call<float>(Hash.GET_VEHICLE_DOOR_ANGLE_RATIO, car.Handle, 4) < .04f;
            foreach (Surface surface in surfaces)
            {
                if (surface.Front && !doorClosed) continue;
                for (int band = 0; band < 8; band++)
                {
                    // Eight bands, each 0.0225 wide, cover start-0.09 to start+0.09. The intensity
                    // table peaks at the two middle bands.
                    float low = start - .09f + band * .0225f;
                    float high = low + .0225f;
                    // Front triangles take U in 0 to 0.5 and back ones 0.5 to 1. With start 0.5,
                    // band 0 has low 0.41 and high 0.4325, which clips a front triangle to U 0.205
                    // to 0.21625.
                    float offset = surface.Front ? 0f : .5f;
                    List<Vertex> points = Clip(new List<Vertex>(surface.Vertices), offset + low * .5f, true);
                    points = Clip(points, offset + high * .5f, false);
                    // Fewer than three points means this band does not overlap the triangle.
                    if (points.Count < 3) continue;
                    int[] intensity = { 15, 45, 135, 255, 255, 135, 45, 15 };
                    int red = intensity[band];
                    // The result of clipping a triangle is convex, so a fan from the first point
                    // covers it.
                    for (int i = 1; i < points.Count - 1; i++) DrawTriangle(car, points[0].P, points[i].P, points[i + 1].P, red);
                }
            }
        }
    }

    /// <summary>
    /// P is a position relative to the vehicle, turned into world space when drawn. U is the sweep
    /// coordinate, and it is interpolated along with P.
    /// </summary>
    private struct Vertex
    {
        public Vector3 P; public float U;
        public Vertex(Vector3 p, float u) { P = p; U = u; }
        public static Vertex Lerp(Vertex a, Vertex b, float t) { return new Vertex(a.P + (b.P - a.P) * t, a.U + (b.U - a.U) * t); }
    }
    private sealed class Surface { public Vertex[] Vertices; public bool Front; }
    /// <summary>
    /// Clips a polygon against a single U threshold, keeping the side chosen by greater. Where an
    /// edge crosses the threshold, it adds an interpolated vertex. Crossings whose U values are
    /// almost equal are skipped, which avoids dividing by zero.
    /// </summary>
    private static List<Vertex> Clip(List<Vertex> input, float edge, bool greater)
    {
        List<Vertex> output = new List<Vertex>();
        if (input.Count == 0) return output;
        Vertex prev = input[input.Count - 1];
        bool prevInside = greater ? prev.U >= edge : prev.U <= edge;
        foreach (Vertex current in input)
        {
            bool inside = greater ? current.U >= edge : current.U <= edge;
            if (inside != prevInside && Math.Abs(current.U - prev.U) > .0000001f)
            {
                output.Add(Vertex.Lerp(prev, current, (edge - prev.U) / (current.U - prev.U)));
            }
            if (inside) output.Add(current);
            prev = current; prevInside = inside;
        }
        return output;
    }
    /// <summary>
    /// Draws each triangle in both windings, so it shows from either side at full alpha.
    /// </summary>
    private static void DrawTriangle(Vehicle car, Vector3 a, Vector3 b, Vector3 c, int red)
    {
        a = car.GetOffsetPosition(a); b = car.GetOffsetPosition(b); c = car.GetOffsetPosition(c);
        Function.Call(Hash.DRAW_POLY, a.X, a.Y, a.Z, b.X, b.Y, b.Z, c.X, c.Y, c.Z, red, 0, 0, 255);
        Function.Call(Hash.DRAW_POLY, c.X, c.Y, c.Z, b.X, b.Y, b.Z, a.X, a.Y, a.Z, red, 0, 0, 255);
    }
}
