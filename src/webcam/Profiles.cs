/*
 * Stores and restores camera settings as plain text profiles. Save reads every property in
 * PropDef.All through a PropAccess and writes those the camera answered; Apply reads a profile
 * back and pushes each recognised line to the camera, counting successes and refusals. Device and
 * profile names go through Safe, so FilePath, List, Save and Apply agree on where a profile lives.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WebcamControl
{
    // Named settings profiles: one text file per profile, a folder per camera,
    // under the settings folder (ApplicationData/WebcamControl/profiles).
    // Each line: property name = value, flags
    internal static class Profiles
    {
        private static string Folder(string device)
        {
            string root = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WebcamControl"), "profiles");
            return Path.Combine(root, Safe(device));
        }

        private static string Safe(string name)
        {
            // Each character the platform forbids in file names becomes an underscore, so two
            // names differing only in such characters share one path.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }

        public static string FilePath(string device, string name)
        {
            return Path.Combine(Folder(device), Safe(name) + ".txt");
        }

        public static List<string> List(string device)
        {
            List<string> names = new List<string>();
            if (Directory.Exists(Folder(device)))
                foreach (string f in Directory.GetFiles(Folder(device), "*.txt"))
                    names.Add(Path.GetFileNameWithoutExtension(f));
            // Sorted case-insensitively so the order does not depend on the file system's listing
            // order.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        public static void Save(string device, string name, PropAccess access)
        {
            List<string> lines = new List<string>();
            foreach (PropDef d in PropDef.All)
            {
                int v, fl;
                // Properties the camera refuses to read are left out, so a profile holds only
                // values this camera reported.
                if (access.Get(d, out v, out fl) == 0) lines.Add(d.Name + "=" + v + "," + fl);
            }
            Directory.CreateDirectory(Folder(device));
            File.WriteAllLines(FilePath(device, name), lines.ToArray());
        }

        // Returns how many values the camera took; rejected counts the others.
        public static int Apply(string device, string name, PropAccess access, out int rejected)
        {
            int applied = 0;
            rejected = 0;
            foreach (string line in File.ReadAllLines(FilePath(device, name)))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                PropDef def = null;
                // The text before the equals sign must match a PropDef name exactly; nothing is
                // trimmed, so "Brightness = 5,2" is skipped.
                foreach (PropDef d in PropDef.All) if (d.Name == line.Substring(0, eq)) def = d;
                string[] p = line.Substring(eq + 1).Split(',');
                int v, fl;
                // Malformed lines, unknown names and non-numeric values are skipped without
                // counting as rejected; only values the camera refuses count.
                if (def == null || p.Length != 2 || !int.TryParse(p[0], out v) || !int.TryParse(p[1], out fl)) continue;
                if (access.Set(def, v, fl) == 0) applied++;
                else rejected++;
            }
            return applied;
        }
    }
}
