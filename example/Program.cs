using System;
using System.Linq;
using System.Windows.Forms;
using GTA;

// Does the script host's part against the stand-in: one key a line from standard input, then a
// second of frames.
public static class Program
{
    public static void Main()
    {
        // The car's DLC is installed; the player stands at the origin, heading 0.
        Model.CdImage.Add("bc_kitt");
        BC_KITT_Scanner script = new BC_KITT_Scanner();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Keys key;
            if (!Enum.TryParse(line, out key)) continue;
            script.RaiseKeyDown(key);
            for (int frame = 0; frame < 50; frame++)
            {
                World.Polygons.Clear();
                Game.GameTime += 20;
                script.RaiseTick();
            }
            Console.WriteLine(Game.GameTime + " ms: " + World.Polygons.Count + " polygons, red " + string.Join(" ", World.Polygons.Select(p => p.Red)));
        }
    }
}
