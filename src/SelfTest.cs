/*
 * Runs the installer end to end on a throwaway episode tree. The tree is built from the loaded
 * package and each target's hash is recorded. Engine.Install then runs twice: first with a
 * simulated failure, after which every target must match its record, then to completion, after
 * which installed hashes, untouched originals and backups of earlier translations are checked. Any
 * mismatch throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public static class SelfTest {
    public static void Run(string folder) {
        var data = Program.Load();
        // A fresh tree of stand-in episodes: the game's real archives are not there, so each entry
        // gets the hash of the stand-in original written here.
        string root = Path.Combine(folder, "Autocomprobacion-" + Guid.NewGuid().ToString("N").Substring(0,8));
        var entries = new List<Entry>();
        var before = new Dictionary<int,string>();
        foreach(var e in data.Item1) {
            string pack = Path.Combine(root, e.cartella, "Pack"); Directory.CreateDirectory(pack);
            byte[] original = Encoding.UTF8.GetBytes("Archivo original de prueba del episodio " + e.episodio);
            File.WriteAllBytes(Path.Combine(pack, e.originale), original);
            // Odd episodes get an older translation, so both the backup and the new-file paths run.
            if(e.episodio % 2 == 1) File.WriteAllText(Path.Combine(pack, e.file), "Traducción anterior del episodio " + e.episodio);
            // originale_sha256 is replaced with the hash of the file just written, so the check
            // against the original matches this tree.
            entries.Add(new Entry{episodio=e.episodio, cartella=e.cartella, file=e.file, sha256=e.sha256, originale=e.originale, originale_sha256=Engine.Hash(original)});
        }
        // Current state of a target: its hash, or "ninguno" when the file is absent, so absence
        // compares like any other state.
        Func<Entry,string> state = e => { string t = Path.Combine(root, e.cartella, "Pack", e.file); return File.Exists(t) ? Engine.FileHash(t) : "ninguno"; };
        foreach(var e in entries) before[e.episodio] = state(e);
        string failed = null;
        // The argument 2 asks Install for its simulated error; only an IOException is caught, so
        // any other exception ends the check at once.
        try { Engine.Install(root, entries.ToArray(), data.Item2, Console.WriteLine, 2); } catch(IOException ex) { failed = ex.Message; }
        // Completing without error (failed still null) counts as a failure too.
        if(failed == null || !failed.StartsWith("Error simulado")) throw new Exception("Autocomprobación: no se ha llegado al error simulado.\r\n" + failed);
        foreach(var e in entries) if(state(e) != before[e.episodio]) throw new Exception("Autocomprobación: episodio " + e.episodio + " no restaurado tras el error simulado.");
        Console.WriteLine(Engine.Install(root, entries.ToArray(), data.Item2, Console.WriteLine, -1));
        // Only the completed install writes RESTAURACION.txt, which tells its backup folder from the
        // rolled-back one.
        string backup = Path.GetDirectoryName(Directory.GetFiles(Path.Combine(root, "Backup-Traduzioni-TORVODEX"), "RESTAURACION.txt", SearchOption.AllDirectories).Single());
        foreach(var e in entries) {
            string dir = Path.Combine(root, e.cartella, "Pack");
            if(!string.Equals(state(e), e.sha256, StringComparison.OrdinalIgnoreCase)) throw new Exception("Autocomprobación: episodio " + e.episodio + ", la traducción instalada no coincide con el paquete.");
            if(Engine.FileHash(Path.Combine(dir, e.originale)) != e.originale_sha256) throw new Exception("Autocomprobación: episodio " + e.episodio + ", el archivo original ha cambiado.");
            string old = Path.Combine(backup, e.episodio.ToString(), e.file);
            if(before[e.episodio] != "ninguno" && (!File.Exists(old) || Engine.FileHash(old) != before[e.episodio])) throw new Exception("Autocomprobación: episodio " + e.episodio + ", falta la copia de seguridad de la traducción anterior.");
        }
        // Reached only when every check passed; any throw leaves the tree on disk.
        Directory.Delete(root, true);
    }
}
