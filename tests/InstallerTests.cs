/*
 * xUnit tests run Engine.Install and Program.Main against fresh copies of the game folder found
 * beside the test binaries. They cover a full install, an update that backs up an earlier
 * translation, rollback after a simulated failure, refusals that must leave nothing behind, and
 * the --self-test and --preview modes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

public class InstallerTests {
    /// <summary>
    /// Returns a unique path under the temp folder without creating it; callers either create it or
    /// add an extension.
    /// </summary>
    static string Temp() { return Path.Combine(Path.GetTempPath(), "instalador-" + Guid.NewGuid().ToString("N")); }
    // A fresh copy of the stand-in game folder from stubs/, as a user would pick it.
    static string Game() {
        string from = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game"), to = Temp();
        foreach(var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
            // Substring keeps the path relative to the source folder, leading separator included,
            // so appending it to the new root rebuilds the same tree.
            string t = to + f.Substring(from.Length); Directory.CreateDirectory(Path.GetDirectoryName(t)); File.Copy(f, t);
        }
        return to;
    }
    static string Target(string game, Entry e) { return Path.Combine(game, e.cartella, "Pack", e.file); }
    static string Original(string game, Entry e) { return Path.Combine(game, e.cartella, "Pack", e.originale); }

    [Fact]
    public void InstallPutsEachTranslationBesideItsUntouchedOriginal() {
        var data = Program.Load(); string game = Game(); var log = new List<string>();
        string result = Engine.Install(game, data.Item1, data.Item2, log.Add, -1);
        Assert.Equal("Traducción al español instalada en los cinco episodios.\r\nLos archivos originales del juego no se han modificado.", result);
        Assert.Equal(10, log.Count);
        foreach(var e in data.Item1) {
            Assert.Equal(e.sha256, Engine.FileHash(Target(game, e)), true);
            Assert.Equal(e.originale_sha256, Engine.FileHash(Original(game, e)), true);
        }
    }

    [Fact]
    public void UpdateKeepsTheOlderTranslationInTheBackup() {
        var data = Program.Load(); string game = Game(); var first = data.Item1[0];
        File.WriteAllText(Target(game, first), "traducción anterior");
        string result = Engine.Install(game, data.Item1, data.Item2, s => {}, -1);
        string list = Directory.GetFiles(Path.Combine(game, "Backup-Traduzioni-TORVODEX"), "RESTAURACION.txt", SearchOption.AllDirectories).Single();
        string old = Path.Combine(Path.GetDirectoryName(list), first.episodio.ToString(), first.file);
        Assert.Equal("traducción anterior", File.ReadAllText(old));
        // Only the first episode had an earlier translation, so the list holds exactly one line
        // mapping its backup to its target.
        Assert.Equal(new[]{old + " -> " + Target(game, first)}, File.ReadAllLines(list));
        Assert.EndsWith("Copia de seguridad de las traducciones anteriores: " + Path.GetDirectoryName(list), result);
        Assert.Equal(first.sha256, Engine.FileHash(Target(game, first)), true);
    }

    [Fact]
    public void FailureMidwayRestoresEveryEpisode() {
        var data = Program.Load(); string game = Game();
        File.WriteAllText(Target(game, data.Item1[0]), "traducción anterior");
        // The argument 3 asks Install for its simulated error, and the message must report that
        // the earlier state was restored.
        var ex = Assert.Throws<IOException>(() => Engine.Install(game, data.Item1, data.Item2, s => {}, 3));
        Assert.Equal("Error simulado para comprobar la restauración.\r\nOperación cancelada: se ha restaurado el estado anterior.", ex.Message);
        Assert.Equal("traducción anterior", File.ReadAllText(Target(game, data.Item1[0])));
        // Rollback must leave no translation for the other episodes, which had none before the
        // run.
        foreach(var e in data.Item1.Skip(1)) Assert.False(File.Exists(Target(game, e)));
        // Only staged files named .TORVODEX-* are checked here; the backup folder's name does not
        // match this pattern.
        Assert.Empty(Directory.GetFiles(game, ".TORVODEX-*", SearchOption.AllDirectories));
    }

    // Each refusal comes before any write: no translation, staged copy or backup is left behind.
    static void Refused(string expected, Action<string, List<Entry>, Dictionary<int,byte[]>> spoil) {
        // spoil may change the game copy, the entry list or the translation data; only the start
        // of the message is compared.
        var data = Program.Load(); string game = Game(); var entries = data.Item1.ToList();
        spoil(game, entries, data.Item2);
        var ex = Assert.Throws<IOException>(() => Engine.Install(game, entries.ToArray(), data.Item2, s => {}, -1));
        Assert.StartsWith(expected, ex.Message);
        Assert.Empty(Directory.GetFileSystemEntries(game, "*TORVODEX*", SearchOption.AllDirectories));
    }

    [Fact]
    public void BadFolderPackageOrGameIsRefusedBeforeAnyWrite() {
        var data = Program.Load();
        Assert.Equal("La carpeta seleccionada no existe.", Assert.Throws<IOException>(() => Engine.Install("", data.Item1, data.Item2, s => {}, -1)).Message);
        // Dropping the fifth entry leaves the package incomplete; the messages below show list
        // index i is episode 101 + i, e.g. en[2] is 103.
        Refused("Paquete incompleto.", (g, en, p) => en.RemoveAt(4));
        // The parent-directory prefix makes the file name point outside the Pack folder.
        Refused("Nombre de archivo del paquete inesperado.", (g, en, p) => en[1].file = "../" + en[1].file);
        Refused("Episodio 103: no encontrado.", (g, en, p) => File.Delete(Original(g, en[2])));
        // The original is deleted from its episode folder and placed in two other folders, so two
        // files carry its name.
        Refused("Episodio 102: se han encontrado varias copias", (g, en, p) => {
            foreach(var d in new[]{"Copia A", "Copia B"}) { Directory.CreateDirectory(Path.Combine(g, d)); File.Copy(Original(g, en[1]), Path.Combine(g, d, en[1].originale)); }
            File.Delete(Original(g, en[1]));
        });
        // Appended text changes the original's hash, which then no longer matches the package.
        Refused("Episodio 104: versión incompatible", (g, en, p) => File.AppendAllText(Original(g, en[3]), "otra versión"));
        Refused("Datos de la traducción dañados: 105", (g, en, p) => p[105] = new byte[]{1, 2, 3});
    }

    [Fact]
    public void SelfTestModeExitsZeroWithoutErrorFile() {
        string dir = Temp(); Directory.CreateDirectory(dir);
        Assert.Equal(0, Program.Main(new[]{"--self-test", dir}));
        // Exit code 0 and no ERRORE.txt in the given folder mean the self-test passed.
        Assert.False(File.Exists(Path.Combine(dir, "ERRORE.txt")));
    }

    [Fact]
    public void PreviewModeWritesAPngOfTheWindow() {
        string png = Temp() + ".png";
        Assert.Equal(0, Program.Main(new[]{"--preview", png}));
        using(var bmp = new Bitmap(png)) using(var form = new InstallerForm()) {
            Assert.Equal(ImageFormat.Png, bmp.RawFormat);
            // The PNG must have the size of a newly built InstallerForm.
            Assert.Equal(form.Size, bmp.Size);
        }
    }
}
