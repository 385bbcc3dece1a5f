// A plain stand-in for the game and its ScriptHookVDotNet v3 script API, which can't run or be had
// here. It holds only the members that BC_KITT_Scanner, the example and the tests call; its world is
// static, and the host (the example or a test) sets it up, advances the game time and raises events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA.Math;

namespace GTA.Math
{
    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.X * f, a.Y * f, a.Z * f); }
    }
}

namespace GTA
{
    public abstract class Script
    {
        /// <summary>
        /// Nothing reads Interval in this stub, because the host raises Tick itself;
        /// ScriptHookVDotNet waits this many milliseconds between ticks.
        /// </summary>
        public int Interval { get; set; }
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public void RaiseTick() { Tick?.Invoke(this, EventArgs.Empty); }
        public void RaiseKeyDown(Keys keys) { KeyDown?.Invoke(this, new KeyEventArgs(keys)); }
    }

    public static class Game
    {
        // Milliseconds since the game started; the host advances it.
        public static int GameTime;
        public static Player Player = new Player();
    }

    public sealed class Player { public readonly Ped Character = new Ped(); }

    public enum VehicleSeat { Driver = -1 }

    public abstract class Entity
    {
        private static int lastHandle;
        public readonly int Handle = ++lastHandle;
        public Vector3 Position;
        public float Heading;
        public bool IsPersistent;
        // Heading 0 faces +Y and grows counter-clockwise seen from above.
        private float Radians { get { return Heading * (float)System.Math.PI / 180f; } }
        public Vector3 ForwardVector { get { return new Vector3(-(float)System.Math.Sin(Radians), (float)System.Math.Cos(Radians), 0f); } }
        public bool Exists() { return World.Entities.Contains(this); }
        public Vector3 GetOffsetPosition(Vector3 offset)
        {
            Vector3 right = new Vector3((float)System.Math.Cos(Radians), (float)System.Math.Sin(Radians), 0f);
            return Position + right * offset.X + ForwardVector * offset.Y + new Vector3(0f, 0f, offset.Z);
        }
    }

    public sealed class Ped : Entity
    {
        public Vehicle CurrentVehicle;
        public void SetIntoVehicle(Vehicle vehicle, VehicleSeat seat) { CurrentVehicle = vehicle; Position = vehicle.Position; }
    }

    public sealed class Vehicle : Entity
    {
        public Model Model;
        // Each door's open ratio, 0 while closed.
        public readonly float[] DoorAngleRatios = new float[8];
    }

    public struct Model
    {
        // The CD image holds only vehicle models; both sets are kept by name.
        public static readonly HashSet<string> CdImage = new HashSet<string>();
        public static readonly HashSet<string> Loaded = new HashSet<string>();
        public readonly string Name;
        public Model(string name) { Name = name; }
        public bool IsInCdImage { get { return CdImage.Contains(Name); } }
        /// <summary>
        /// Any model in the CD image counts as a vehicle here, whereas ScriptHookVDotNet asks the
        /// game whether the model is a vehicle.
        /// </summary>
        public bool IsVehicle { get { return IsInCdImage; } }
        public bool IsLoaded { get { return Loaded.Contains(Name); } }
        /// <summary>
        /// The model loads at once here; in the game loading takes frames, and scripts poll
        /// IsLoaded.
        /// </summary>
        public void Request() { if (IsInCdImage) Loaded.Add(Name); }
        public void MarkAsNoLongerNeeded() { Loaded.Remove(Name); }
    }

    public sealed class Polygon
    {
        public Vector3[] Points;
        public int Red, Green, Blue, Alpha;
    }

    public static class World
    {
        public static readonly List<Entity> Entities = new List<Entity>();
        // The polygons drawn this frame; the host clears them as each frame starts.
        public static readonly List<Polygon> Polygons = new List<Polygon>();

        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading)
        {
            if (!model.IsLoaded) return null;
            Vehicle vehicle = new Vehicle { Model = model, Position = position, Heading = heading };
            Entities.Add(vehicle);
            return vehicle;
        }

        public static Vehicle[] GetNearbyVehicles(Vector3 position, float radius, params Model[] models)
        {
            return Entities.OfType<Vehicle>().Where(v => models.Any(m => m.Name == v.Model.Name) && Distance(v.Position, position) <= radius).ToArray();
        }

        private static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)System.Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
        }
    }
}

namespace GTA.Native
{
    public enum Hash { DRAW_POLY, GET_VEHICLE_DOOR_ANGLE_RATIO }

    public static class Function
    {
        public static void Call(Hash hash, params object[] arguments) { Call<object>(hash, arguments); }

        public static T Call<T>(Hash hash, params object[] arguments)
        {
            if (hash == Hash.GET_VEHICLE_DOOR_ANGLE_RATIO)
            {
                Vehicle vehicle = World.Entities.OfType<Vehicle>().First(v => v.Handle == (int)arguments[0]);
                return (T)(object)vehicle.DoorAngleRatios[(int)arguments[1]];
            }
            // Any hash but the door ratio draws a polygon here; the real Call hands the hash to
            // the game.
            float[] f = arguments.Take(9).Select(Convert.ToSingle).ToArray();
            World.Polygons.Add(new Polygon
            {
                Points = new[] { new Vector3(f[0], f[1], f[2]), new Vector3(f[3], f[4], f[5]), new Vector3(f[6], f[7], f[8]) },
                Red = (int)arguments[9], Green = (int)arguments[10], Blue = (int)arguments[11], Alpha = (int)arguments[12]
            });
            return default(T);
        }
    }
}

namespace GTA.UI
{
    public static class Screen
    {
        public static string LastSubtitle;
        /// <summary>
        /// The duration is ignored, and the text goes to standard output, not the screen.
        /// </summary>
        public static void ShowSubtitle(string text, int duration) { Console.WriteLine(text); LastSubtitle = text; }
    }
}
